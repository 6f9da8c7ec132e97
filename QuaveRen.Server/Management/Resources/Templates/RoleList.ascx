<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Roles_Title%</h2>
    <p><asp:Image ID="_newIcon" runat="server" /> <asp:HyperLink ID="_create" runat="server" Text="%RoleList_Create%" /></p>
    <asp:UpdatePanel ID="_listHolder" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%List_Header_Name% <asp:HyperLink ID="_sortByNameAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByNameDesc" runat="server" Text="&#9660;" /></th></tr></HeaderTemplate>
        <ItemTemplate>
            <tr><td colspan="1">
            <asp:UpdatePanel ID="_holder" runat="server" UpdateMode="Conditional"><ContentTemplate>
                <qr:RoleView ID="_view" runat="server">
                    <asp:Image ID="_icon" runat="server" /> <asp:Label ID="_name" runat="server" /> <asp:CheckBox ID="_uploadPermissions" runat="server" Text="%CreateRoleDialog_AllowUpload%" /> <asp:CheckBox ID="_schedulePermissions" runat="server" Text="%CreateRoleDialog_AllowSchedule%" /> <asp:CheckBox ID="_assignSystemTagsPermissions" runat="server" Text="%CreateRoleDialog_AllowAssignSystemTags%" />
                    <div class="sw-commands"><asp:Repeater ID="_commands" runat="server"><ItemTemplate><asp:Image ID="_commandSeparator" runat="server" CssClass="sw-separator" /><asp:HyperLink ID="_command" runat="server" /> <asp:Label ID="_commandDescription" runat="server" Visible="false" CssClass="sw-command-description" /></ItemTemplate></asp:Repeater></div>
                </qr:RoleView>
            </ContentTemplate></asp:UpdatePanel>
            </td></tr>
        </ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    </ContentTemplate></asp:UpdatePanel>
    
</div>
