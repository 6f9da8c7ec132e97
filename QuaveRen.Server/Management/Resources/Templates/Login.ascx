<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-login">
    <h2>%Login_Title%</h2>
    <div id="_infoPanel" runat="server" class="sw-info" visible="false">
        <asp:Literal ID="_infoMessage" runat="server" />
    </div>
    <asp:Login ID="_login" runat="server" DestinationPageUrl="~/admin/dashboard.aspx" RenderOuterTable="false">
        <LayoutTemplate>
            <div class="sw-field">
                <asp:Label runat="server" AssociatedControlID="UserName">%Login_UserName%</asp:Label>
                <asp:TextBox ID="UserName" runat="server" />
                <asp:RequiredFieldValidator runat="server" ControlToValidate="UserName" ValidationGroup="_login" Text="*" />
            </div>
            <div class="sw-field">
                <asp:Label runat="server" AssociatedControlID="Password">%Login_Password%</asp:Label>
                <asp:TextBox ID="Password" runat="server" TextMode="Password" />
            </div>
            <div class="sw-field">
                <asp:CheckBox ID="RememberMe" runat="server" Text="%Login_RememberMe%" />
            </div>
            <div class="sw-buttons">
                <asp:Button ID="LoginButton" runat="server" CommandName="Login" Text="%Login_SignIn%" ValidationGroup="_login" />
                <asp:LinkButton ID="_passwordRecoveryLink" runat="server" CausesValidation="false">%Login_ForgotPassword%</asp:LinkButton>
            </div>
        </LayoutTemplate>
    </asp:Login>
    <asp:Panel ID="_passwordRecovery" runat="server" Visible="false">
        <p>%Login_RecoveryHint%</p>
        <div class="sw-field">
            <asp:Label runat="server" AssociatedControlID="UserName">%Login_UserName%</asp:Label>
            <asp:TextBox ID="UserName" runat="server" />
        </div>
        <div class="sw-field">
            <asp:Label runat="server" AssociatedControlID="EMail">%Login_Email%</asp:Label>
            <asp:TextBox ID="EMail" runat="server" />
        </div>
        <div class="sw-buttons">
            <asp:Button ID="_submitButton" runat="server" Text="%Login_Submit%" />
            <asp:LinkButton ID="_loginLink" runat="server">%Login_BackToSignIn%</asp:LinkButton>
        </div>
    </asp:Panel>
</div>
