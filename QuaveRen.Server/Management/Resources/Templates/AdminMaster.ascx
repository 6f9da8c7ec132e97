<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-page sw-admin">
    <div class="sw-header">
        <span class="sw-title">%AdministratorDashboardHeader%</span>
        <a id="_logout" class="sw-logout" href="login.aspx?logout=true">%AdminMaster_Header_Logout%</a>
    </div>
    <ul id="_menu" class="sw-menu">
        <li><a href="dashboard.aspx">%SiteMap_Dashboard_Title%</a></li>
        <li><a href="users.aspx">%SiteMap_Users_Title%</a></li>
        <li><a href="roles.aspx">%SiteMap_Roles_Title%</a></li>
        <li><a href="models.aspx">%SiteMap_Models_Title%</a></li>
        <li><a href="reports.aspx">%SiteMap_Reports_Title%</a></li>
        <li><a href="styles.aspx">%SiteMap_Styles_Title%</a></li>
        <li><a href="themes.aspx">%SiteMap_Themes_Title%</a></li>
        <li><a href="templates.aspx">%SiteMap_SharedPolicyTemplates_Title%</a></li>
        <li><a href="categories.aspx">%SiteMap_Categories_Title%</a></li>
        <li><a href="agents.aspx">%SiteMap_Agents_Title%</a></li>
        <li><a href="licenses.aspx">%SiteMap_Licenses_Title%</a></li>
        <li><a href="settings.aspx">%SiteMap_Settings_Title%</a></li>
        <li><a href="smtp.aspx">%SiteMap_Smtp_Title%</a></li>
        <li><a href="securityprovider.aspx">%SiteMap_SecurityProvider_Title%</a></li>
        <li><a href="audit.aspx">%AuditConfiguration_Title%</a></li>
        <li><a href="diagnostics.aspx">%SiteMap_Diagnostics_Title%</a></li>
    </ul>
    <asp:Panel ID="_content" runat="server" CssClass="sw-content" />
    <qr:Pinger ID="_pinger" runat="server" Timeout="300000" />
</div>
