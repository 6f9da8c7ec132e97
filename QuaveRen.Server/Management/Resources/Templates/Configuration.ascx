<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-login">
    <h2>%Configuration_Title%</h2>
    <asp:Panel ID="_infoPanel" runat="server" CssClass="sw-info" Visible="false">
        <asp:Literal ID="_infoMessage" runat="server" />
    </asp:Panel>
    <asp:CreateUserWizard ID="_wizard" runat="server" LoginCreatedUser="false" ContinueDestinationPageUrl="~/admin/login.aspx"
        StartNextButtonText="%Configuration_Button_Next%" StepNextButtonText="%Configuration_Button_Next%"
        CreateUserButtonText="%Configuration_Button_Next%" FinishCompleteButtonText="%Configuration_Button_Next%"
        ContinueButtonText="%Configuration_Button_Next%">
        <WizardSteps>
            <asp:WizardStep runat="server" StepType="Start" Title="%Configuration_WelcomeTitle%">
                <h3>%Configuration_WelcomeTitle%</h3>
            </asp:WizardStep>
            <asp:CreateUserWizardStep runat="server" Title="%Configuration_AdministratorCredentialsTitle%" AllowReturn="false" />
            <asp:WizardStep runat="server" Title="%Configuration_CreateLicenseTitle%" AllowReturn="false">
                <h3><a href="licenses.aspx">%Configuration_CreateLicenseTitle%</a></h3>
            </asp:WizardStep>
            <asp:CompleteWizardStep runat="server" Title="%Configuration_FinishTitle%" />
        </WizardSteps>
    </asp:CreateUserWizard>
</div>
