<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Users_Title%</h2>
    <p><asp:Image ID="_newIcon" runat="server" /> <asp:HyperLink ID="_create" runat="server" Text="%UserList_Create%" /></p>
    <asp:UpdatePanel ID="_listHolder" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:Repeater ID="_list" runat="server">
        <HeaderTemplate><table class="sw-grid"><tr><th>%List_Header_Name% <asp:HyperLink ID="_sortByNameAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByNameDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_Description% <asp:HyperLink ID="_sortByDescriptionAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByDescriptionDesc" runat="server" Text="&#9660;" /></th><th>%List_Header_Email% <asp:HyperLink ID="_sortByEmailAsc" runat="server" Text="&#9650;" /><asp:HyperLink ID="_sortByEmailDesc" runat="server" Text="&#9660;" /></th></tr></HeaderTemplate>
        <ItemTemplate>
            <tr><td colspan="3">
            <asp:UpdatePanel ID="_holder" runat="server" UpdateMode="Conditional"><ContentTemplate>
                <qr:UserView ID="_view" runat="server">
                    <asp:Image ID="_icon" runat="server" /> <asp:Label ID="_name" runat="server" /> <asp:CheckBox ID="_activityCheckbox" runat="server" /> <asp:Label ID="_description" runat="server" /><asp:TextBox ID="_descriptionEditor" runat="server" Visible="false" /> <asp:Label ID="_email" runat="server" /><asp:TextBox ID="_emailEditor" runat="server" Visible="false" /> <asp:RegularExpressionValidator ID="_emailValidator" runat="server" ControlToValidate="_emailEditor" ValidationGroup="userView" Display="Dynamic" /> <asp:RegularExpressionValidator ID="_descriptionValidator" runat="server" ControlToValidate="_descriptionEditor" ValidationGroup="userView" Display="Dynamic" />
                    <div class="sw-commands"><asp:Repeater ID="_commands" runat="server"><ItemTemplate><asp:Image ID="_commandSeparator" runat="server" CssClass="sw-separator" /><asp:HyperLink ID="_command" runat="server" /> <asp:Label ID="_commandDescription" runat="server" Visible="false" CssClass="sw-command-description" /></ItemTemplate></asp:Repeater></div>
                </qr:UserView>
            </ContentTemplate></asp:UpdatePanel>
            </td></tr>
        </ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    </ContentTemplate></asp:UpdatePanel>
    
</div>
