<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-error">
    <h2><asp:Literal ID="_title" runat="server" /></h2>
    <asp:Panel ID="_text" runat="server" CssClass="sw-error-text" />
    <p class="sw-error-help"><asp:Literal ID="_help" runat="server" /></p>
</div>
