<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Reports_Title%</h2>
    <div class="sw-toolbar"><asp:Button ID="_deleteButton" runat="server" Text="%ActionLabel_Delete%" /> <asp:Button ID="_categoriesButton" runat="server" Text="%ReportList_Categories%" /> <asp:Button ID="_permissionsButton" runat="server" Text="%ReportList_Permissions%" /></div>
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%List_Header_Name% <asp:HyperLink ID="_sortByNameAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByNameDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_ModelName% <asp:HyperLink ID="_sortByModelNameAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByModelNameDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_CreationDate% <asp:HyperLink ID="_sortByCreationDateAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByCreationDateDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_CreatedBy% <asp:HyperLink ID="_sortByCreatedByAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByCreatedByDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_Modified% <asp:HyperLink ID="_sortByModifiedAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByModifiedDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_ModifiedBy% <asp:HyperLink ID="_sortByModifiedByAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByModifiedByDesc" runat="server" Text="&#9660;" /></th></tr></HeaderTemplate>
        <ItemTemplate>
            <tr><td colspan="6">
            <asp:UpdatePanel ID="_holder" runat="server" UpdateMode="Conditional"><ContentTemplate>
                <qr:ReportView ID="_view" runat="server">
                    <asp:CheckBox ID="_select" runat="server" /> <asp:Image ID="_icon" runat="server" /> <asp:Label ID="_name" runat="server" CssClass="sw-name" /><asp:TextBox ID="_nameEditor" runat="server" Visible="false" /> <asp:CustomValidator ID="_validator" runat="server" ValidationGroup="resourceValidator" /> <asp:Label ID="_info" runat="server" /> <asp:Label ID="_modelName" runat="server" /> <asp:Label ID="_modelVersion" runat="server" Visible="false" />
                    <div class="sw-commands"><asp:Repeater ID="_commands" runat="server"><ItemTemplate><asp:Image ID="_commandSeparator" runat="server" CssClass="sw-separator" /><asp:HyperLink ID="_command" runat="server" /> <asp:Label ID="_commandDescription" runat="server" Visible="false" CssClass="sw-command-description" /></ItemTemplate></asp:Repeater></div>
                </qr:ReportView>
            </ContentTemplate></asp:UpdatePanel>
            </td></tr>
        </ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    
</div>
