<%@ Control Language="C#" LinePragmas="false" %>
<p><asp:Image ID="_iconNew" runat="server" /> <asp:HyperLink ID="_create" runat="server" Text="%NewSharedPolicyTemplate_Create%" /></p>
