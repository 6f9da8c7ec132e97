using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Storage;
using Xunit;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>
    /// A client site's proxies and controls (the site's example/): the proxies forward every
    /// call to the report server named in the site's settings and sign in as the site's user for
    /// callers that send no token.
    /// </summary>
    [Collection("Controller")]
    public class ReportControlsJobs
    {
        private readonly ControllerFixture _controller;
        private readonly ServicesHost _services;

        public ReportControlsJobs(ControllerFixture controller)
        {
            _controller = controller;
            _services = ServicesHost.Start(controller);
        }

        [Fact]
        public void ProxiesForwardToTheServer_WithTheSitesUserWhenTheCallerHasNoToken()
        {
            var designerProxy = _services.Designer("example/DesignerService.svc");
            using (ServicesHost.Licensed(_controller))
            {
                var token = designerProxy.Login(ServicesHost.User, ServicesHost.UserPassword, null, false);
                Assert.True(designerProxy.IsLoggedIn(token));
                Assert.False(designerProxy.GetUserCapabilities(token).Capabilities.HasAdminPrivileges);
                Assert.NotNull(designerProxy.UploadItem(token, StorageType.Report, new ReportDescription { Name = "Proxy report" }, Files.Report).Error);

                // Without a token of its own the caller acts as the site's user (the administrator).
                Assert.True(designerProxy.GetUserCapabilities(null).Capabilities.HasAdminPrivileges);
                var report = designerProxy.UploadItem(null, StorageType.Report, new ReportDescription { Name = "Proxy report" }, Files.Report);
                Assert.Null(report.Error);

                // The report list's script calls its proxy's script endpoint.
                var listed = _services.GetJson("example/ReportService.svc/SelectReports", "query", "{\"FilterBy\":null,\"OrderBy\":\"Name\"}");
                Assert.Contains("\"Proxy report\"", listed);
                Assert.Contains(report.ItemDescriptions.Single().Id, listed);
            }
        }
    
        [Fact]
        public void TheExamplePagesListIsTheFirstCaller_AndTheServicesAnswerAfterwards()
        {
            Assert.StartsWith("{\"d\":[", _services.FirstList);
            Assert.False(_services.Reports().IsLoggedIn(string.Empty));
            Assert.Equal("{\"d\":false}", _services.GetJson("ReportService.svc/json/IsLoggedIn", "securityToken", "\"\""));
        }

        [Fact]
        public void TheExamplePageHostsTheReportListAndTheDesigner()
        {
            var page = _services.Get("example/reports.aspx");

            // The report list: its client component with the page's settings, its templates and scripts.
            Assert.Contains("$create(QuaveRen.Server.Designer.Controls.ReportList, {\"arRenderExtensions\":[\"HTML\",\"CSV\"],\"ddrRenderExtensions\":[\"HTML\",\"CSV\"],\"reportServicePath\":\"ReportService.svc\",\"resourceHandler\":\"/cache\"}", page);
            Assert.Matches("<input id=\"_item\" type=\"hidden\" value=\"[^\"]*DCB709D057A646B5B3C4999A5A48B3DC", page);
            Assert.Contains("<div id=\"_progress\" style=\"display:none\">", page);
            var scripts = Regex.Matches(page, "src=\"/(ScriptResource.axd[^\"]*)\"").Cast<Match>().Select(x => _services.Get(x.Groups[1].Value.Replace("&amp;", "&")));
            Assert.Contains(scripts, x => x.Contains("registerClass('QuaveRen.Server.Designer.Controls.ReportList', Sys.UI.Control)"));

            // The designer: the plug-in's markup with its settings, and the content shown without the plug-in.
            var embed = Regex.Match(page, "<embed [^>]*/>").Value;
            Assert.Contains("id=\"_sidewinderDesigner\"", embed);
            Assert.Contains("width=\"800px\" height=\"500px\"", embed);
            Assert.Contains("DesignerServicePath=example%2FDesignerService.svc", embed);
            Assert.Contains("AdminPath=admin", embed);
            Assert.Contains("The designer needs the Adobe Flash Player", page);
        }
    }
}
