<%@ Page Language="C#" MasterPageFile="~/admin/Admin.master" Title="Model editor" %>
<script runat="server">
    // The model to edit is named by the query (?Id=<model id>) when the page is first opened;
    // postbacks and callbacks keep it in the editor's view state.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack && !IsCallback)
            _editor.ModelId = Request.QueryString["Id"];
    }
</script>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <qr:ModelEditor ID="_editor" runat="server" />
</asp:Content>
