// Settings page behaviour: the help of the focused field, the saving window, and the fields that a choice
// makes read-only (as the page sets them on load).

function ShowHelp(key) {
    $('.helpItem').hide();
    $('#help_' + key).show();
}

function HideHelp(key) {
    $('#help_' + key).hide();
}

function ShowModal() {
    $('#jqmSaving').jqm({ modal: true }).jqmShow();
}

function SetReadOnly(readOnly, fields, labels, attribute) {
    $(fields).attr(attribute || 'readonly', readOnly).toggleClass('readOnly', readOnly);
    $(labels).toggleClass('readOnly', readOnly);
}

function SMTPAuthenticate_OnChange(list, userName, lblUserName, password, lblPassword) {
    SetReadOnly(list.value == '0', [userName, password].join(','), [lblUserName, lblPassword].join(','));
}

function LogLevel_OnChange(list, logPath, lblLogPath, noneValue) {
    SetReadOnly(list.value == String(noneValue), logPath, lblLogPath);
}

function EmailBehavior_OnChange(list, offset, lblOffset, lblOffset2) {
    SetReadOnly(list.value != '2' && list.value != '3' && list.value != '4', offset, [lblOffset, lblOffset2].join(','));
}

function SetFromFieldWithEmail_OnClick(checkBox, lockFromField, attributes, searchFilter, displayAttribute, scope,
    lblLockFromField, lblAttributes, lblSearchFilter, lblDisplayAttribute, lblScope) {
    SetReadOnly(!checkBox.checked, [lockFromField, attributes, searchFilter, displayAttribute, scope].join(','),
        [lblLockFromField, lblAttributes, lblSearchFilter, lblDisplayAttribute, lblScope].join(','), 'disabled');
}

// Mono's validation script does not set Page_IsValid, which the save buttons read: have Page_ClientValidate set it.
$(function () {
    var validate = window.Page_ClientValidate;
    if (validate) {
        window.Page_ClientValidate = function (group) {
            return window.Page_IsValid = validate.apply(this, arguments);
        };
    }
});
