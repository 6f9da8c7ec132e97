<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-upload">
    <asp:Image ID="_icon" runat="server" />
    <asp:FileUpload ID="_fileUpload" runat="server" />
    <asp:RegularExpressionValidator ID="_nameValidator" runat="server" ControlToValidate="_fileUpload" Text="*" />
    <asp:CustomValidator ID="_fileValidator" runat="server" Text="*" />
    <asp:CheckBox ID="_allowOverride" runat="server" Text="%UploadStyle_AllowOverride%" />
    <asp:LinkButton ID="_upload" runat="server">%ActionLabel_Upload%</asp:LinkButton>
</div>
