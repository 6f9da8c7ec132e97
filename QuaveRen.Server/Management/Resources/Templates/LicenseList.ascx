<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-list">
    <h2>%SiteMap_Licenses_Title%</h2>
    <p><asp:Image ID="_newIcon" runat="server" /> <asp:HyperLink ID="_newLicense" runat="server" Text="%LicenseList_New%" /></p>
    <asp:UpdatePanel ID="_listHolder" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:Repeater ID="_list" runat="server">
        <ItemTemplate><div><qr:LicenseView ID="_view" runat="server"><asp:Image ID="_licenseIcon" runat="server" /> <asp:HyperLink ID="_licenseAction" runat="server" /></qr:LicenseView></div></ItemTemplate>
    </asp:Repeater>
    </ContentTemplate></asp:UpdatePanel>
</div>
