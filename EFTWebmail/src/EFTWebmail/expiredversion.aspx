<%@ Page Language="C#" MasterPageFile="~/App_Masters/Default.Master" Inherits="ExpiredVersion" %>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <h1>Trial expired</h1>
    <p><asp:Label ID="lblTechError" runat="server" /></p>
</asp:Content>
