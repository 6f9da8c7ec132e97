<%@ Control Language="C#" LinePragmas="false" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="QuaveRen.Server.Documents" %>
<script runat="server">
    // The system categories of the store (read with the administrator's token) as JSON for the
    // client tree: id, name and the ids of the child categories.
    protected string Tags()
    {
        var token = Request.Cookies[QuaveRen.Server.Management.AuthCookies.AdminPortal];
        var client = new QuaveRen.Server.Storage.RestStorageClient(token == null ? null : token.Value, QuaveRen.Server.Auditing.AuditRequestSource.AdminConsole);
        var tags = client.Session.GetCollection<Tag>().Scan()
            .Where(x => x.Value.IsSystem && !x.Value.IsFavorites)
            .Select(x => new { Id = x.Id.ToString(), x.Value.Name, ChildTags = (x.Value.ChildTags ?? new TeslaDb.Common.DocumentId[0]).Select(c => c.ToString()).ToArray() });
        return Newtonsoft.Json.JsonConvert.SerializeObject(tags);
    }
</script>
<div class="sw-TagTree" data-tags="<%= HttpUtility.HtmlAttributeEncode(Tags()) %>"></div>
