// Stand-in for the AjaxControlToolkit's ValidatorCalloutExtender (not served by NuGet), with the members that
// adhocadmin.aspx.cs sets. It renders its target validator's error message, with the warning and close images,
// in a box that is hidden while the validator passes and shown when it fails (in the browser's validation or
// on the server). Nothing else of the toolkit is here.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    public class ValidatorCalloutExtender : WebControl
    {
        private const string Script =
            "window.addEventListener('load', function () {\n" +
            "  var update = window.ValidatorUpdateDisplay;\n" +
            "  if (!update || window.calloutsInstalled) return;\n" +
            "  window.calloutsInstalled = true;\n" +
            "  window.ValidatorUpdateDisplay = function (validator, valid) {\n" +
            "    update.call(this, validator, valid);\n" +
            "    var callout = document.querySelector('[data-validator=\"' + validator.id + '\"]');\n" +
            "    if (callout) callout.style.display = valid ? 'none' : 'block';\n" +
            "  };\n" +
            "});\n";

        public ValidatorCalloutExtender() : base(HtmlTextWriterTag.Div) { }

        public string TargetControlID { get; set; }
        public string WarningIconImageUrl { get; set; }
        public string CloseImageUrl { get; set; }

        private BaseValidator Validator { get { return NamingContainer.FindControl(TargetControlID) as BaseValidator; } }

        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.RegisterStartupScript(typeof(ValidatorCalloutExtender), "callouts", Script, true);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            BaseValidator validator = Validator;
            if (validator != null) writer.AddAttribute("data-validator", validator.ClientID);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, validator != null && !validator.IsValid ? "block" : "none");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            BaseValidator validator = Validator;
            writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveClientUrl(WarningIconImageUrl ?? ""));
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(validator != null ? validator.ErrorMessage : "");
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Src, ResolveClientUrl(CloseImageUrl ?? ""));
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "close");
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "this.parentNode.style.display='none';");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
        }
    }
}
