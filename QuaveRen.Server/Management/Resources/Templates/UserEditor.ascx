<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-user-editor">
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_name">%Login_UserName%</asp:Label> <asp:TextBox ID="_name" runat="server" /> <asp:RegularExpressionValidator ID="_nameValidator" runat="server" ControlToValidate="_name" Text="*" /> <asp:RegularExpressionValidator ID="_nameLengthValidator" runat="server" ControlToValidate="_name" Text="*" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_password">%Login_Password%</asp:Label> <asp:TextBox ID="_password" runat="server" TextMode="Password" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_confirmPassword">%ResetPasswordControl_ConfirmPassword%</asp:Label> <asp:TextBox ID="_confirmPassword" runat="server" TextMode="Password" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_email">%Login_Email%</asp:Label> <asp:TextBox ID="_email" runat="server" /> <asp:RegularExpressionValidator ID="_emailValidator" runat="server" ControlToValidate="_email" Text="*" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_description">%UserEditor_Description%</asp:Label> <asp:TextBox ID="_description" runat="server" /> <asp:RegularExpressionValidator ID="_descriptionValidator" runat="server" ControlToValidate="_description" Text="*" /></div>
</div>
