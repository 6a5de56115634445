<%@ Page Language="C#" MasterPageFile="~/App_Masters/Default.Master" Inherits="ConfigurationError" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h1><asp:Label ID="lblTechError0" runat="server" Text="Configuration error" /></h1>
    <p><asp:Label ID="lblTechError" runat="server" Text="The Secure Ad Hoc Transfer module found these errors in its settings. Please correct them on the settings page." /></p>
    <asp:BulletedList ID="ErrorBulletedList" runat="server" />
</asp:Content>
