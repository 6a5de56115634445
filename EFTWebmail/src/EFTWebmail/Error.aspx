<%@ Page Language="C#" MasterPageFile="~/App_Masters/Default.Master" Inherits="Error" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h1><asp:Label ID="lblTechError0" runat="server" Text="An error has occurred" /></h1>
    <p><asp:Label ID="lblErrMsg" runat="server" /></p>
    <p><asp:Label ID="Label2" runat="server" Text="Please contact your SAT administrator." /></p>
</asp:Content>
