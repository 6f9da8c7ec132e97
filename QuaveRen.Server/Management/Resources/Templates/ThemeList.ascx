<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Themes_Title%</h2>
    
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%List_Header_Name% <asp:HyperLink ID="_sortByNameAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByNameDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_CreationDate% <asp:HyperLink ID="_sortByCreationDateAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByCreationDateDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_CreatedBy% <asp:HyperLink ID="_sortByCreatedByAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByCreatedByDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_Modified% <asp:HyperLink ID="_sortByModifiedAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByModifiedDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_ModifiedBy% <asp:HyperLink ID="_sortByModifiedByAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByModifiedByDesc" runat="server" Text="&#9660;" /></th></tr></HeaderTemplate>
        <ItemTemplate>
            <tr><td colspan="5">
            <asp:UpdatePanel ID="_holder" runat="server" UpdateMode="Conditional"><ContentTemplate>
                <qr:ThemeView ID="_view" runat="server">
                    <asp:Image ID="_icon" runat="server" /> <asp:Label ID="_name" runat="server" CssClass="sw-name" /><asp:TextBox ID="_nameEditor" runat="server" Visible="false" /> <asp:Label ID="_isDefault" runat="server" Text="%ThemeList_Default%" Visible="false" /> <asp:CustomValidator ID="_validator" runat="server" />
                    <div class="sw-commands"><asp:Repeater ID="_commands" runat="server"><ItemTemplate><asp:Image ID="_commandSeparator" runat="server" CssClass="sw-separator" /><asp:HyperLink ID="_command" runat="server" /> <asp:Label ID="_commandDescription" runat="server" Visible="false" CssClass="sw-command-description" /></ItemTemplate></asp:Repeater></div>
                </qr:ThemeView>
            </ContentTemplate></asp:UpdatePanel>
            </td></tr>
        </ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    
</div>
