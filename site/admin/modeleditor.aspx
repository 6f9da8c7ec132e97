<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Model editor" ValidateRequest="false" %>
<script runat="server">
    // The model to edit is named by the query (?Id=<model id>) when the page is first opened;
    // postbacks and callbacks keep it in the editor's view state.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack && !IsCallback)
            _modelEditor.ModelId = Request.QueryString["Id"];
    }
</script>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <%-- Not "_editor": Mono's FindControl also looks in the outer naming containers, and the editor's
         attribute wizard looks up its own "_editor" page. --%>
    <qr:ModelEditor ID="_modelEditor" runat="server" />
</asp:Content>
