<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-settings sw-audit">
    <h2>%AuditConfiguration_Title%</h2>
    <p id="_helpHolder" runat="server">%AuditConfiguration_Help%</p>
    <div id="_statusBarHolder" runat="server"></div>
    <div class="sw-field"><asp:CheckBox ID="_isEnabled" runat="server" Text="%AuditConfiguration_IsEnabled%" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_expiresAfter">%AuditConfiguration_ExpiresAfter%</asp:Label> <asp:TextBox ID="_expiresAfter" runat="server" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_providerSelector">%AuditConfiguration_Database%</asp:Label> <asp:DropDownList ID="_providerSelector" runat="server" /></div>
    <div id="_providerPanelContent" runat="server"></div>
    <input type="button" class="sw-audit-connect" value="%AuditConfiguration_Connect%" />
</div>
