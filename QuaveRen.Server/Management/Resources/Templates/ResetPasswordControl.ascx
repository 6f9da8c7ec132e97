<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-reset-password">
    <h2>%ResetPasswordControl_Title%</h2>
    <asp:Panel ID="_errorPanel" runat="server" Visible="false" CssClass="sw-info">
        <asp:Literal ID="_failureText" runat="server" />
    </asp:Panel>
    <asp:Panel ID="_recoveryPanel" runat="server" Visible="false">
        <div class="sw-field">
            <asp:Label runat="server" AssociatedControlID="_email">%ResetPasswordControl_Email%</asp:Label>
            <asp:TextBox ID="_email" runat="server" />
            <asp:RegularExpressionValidator ID="_emailValidator" runat="server" ControlToValidate="_email" Text="*" ErrorMessage="%EmailValidationErrorMessage%" />
        </div>
        <div class="sw-field">
            <asp:Label runat="server" AssociatedControlID="_password">%ResetPasswordControl_Password%</asp:Label>
            <asp:TextBox ID="_password" runat="server" TextMode="Password" />
        </div>
        <div class="sw-field">
            <asp:Label runat="server" AssociatedControlID="_confirmPassword">%ResetPasswordControl_ConfirmPassword%</asp:Label>
            <asp:TextBox ID="_confirmPassword" runat="server" TextMode="Password" />
        </div>
        <div class="sw-buttons">
            <asp:Button ID="_submit" runat="server" Text="%ResetPasswordControl_Submit%" />
        </div>
    </asp:Panel>
    <p><a href="login.aspx">%Login_BackToSignIn%</a></p>
</div>
