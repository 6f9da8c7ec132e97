<%@ Page Language="C#" %>
<qr:AgentInstaller ID="_installer" runat="server" />
