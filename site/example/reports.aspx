<%@ Page Language="C#" %>
<%@ Register TagPrefix="rc" Namespace="QuaveRen.Server.ReportControls" Assembly="QuaveRen.Server" %>
<!DOCTYPE html>
<%-- A client site's page: the report list and the designer, talking to the report server through
     the proxies of this folder (ReportService.svc, DesignerService.svc). --%>
<html>
<head runat="server">
    <title>Reports</title>
</head>
<body>
    <form id="Form" runat="server">
        <h1>Reports</h1>
        <rc:ReportList ID="Reports" runat="server" ReportServicePath="~/example/ReportService.svc"
            ServerEndpointRootPath="/" DDRRenderExtensions="HTML;CSV" ARRenderExtensions="HTML;CSV" Width="600px" />
        <h1>Designer</h1>
        <rc:Designer ID="Designer" runat="server" DesignerServicePath="example/DesignerService.svc" Width="800px" Height="500px" />
    </form>
</body>
</html>
