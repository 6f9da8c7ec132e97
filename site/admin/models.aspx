<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Models" %>
<script runat="server">
    // Mono's ScriptManager does not render an update panel nested in another one that is not
    // updated (each model's row sits in its own panel inside the list's): the model commands
    // post the whole page back instead.
    protected override void OnPreInit(EventArgs e)
    {
        ((ScriptManager)Master.FindControl("_scriptManager")).EnablePartialRendering = false;
        base.OnPreInit(e);
    }
</script>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ModelList ID="_models" runat="server" ReportUrl="~/example/reports.aspx" NewModelWizardUrl="~/admin/newmodel.aspx" ModelEditorUrl="~/admin/modeleditor.aspx" />
</asp:Content>
