<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-settings">
    <h2>%SiteMap_Settings_Title%</h2>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_notificationUrl">%SiteConfiguration_NotificationUrl%</asp:Label> <asp:TextBox ID="_notificationUrl" runat="server" /> <asp:Label ID="_validationError" runat="server" Visible="false" Text="%SiteConfiguration_InvalidUrl%" /></div>
    <div class="sw-field"><asp:CheckBox ID="_isEveryoneDisabled" runat="server" Text="%SiteConfiguration_IsEveryoneDisabled%" /></div>
    <div class="sw-field"><asp:Label runat="server" AssociatedControlID="_previewMode">%SiteConfiguration_PreviewMode%</asp:Label> <asp:DropDownList ID="_previewMode" runat="server" /></div>
    <asp:Button ID="_submit" runat="server" Text="%SiteConfiguration_Save%" />
</div>
