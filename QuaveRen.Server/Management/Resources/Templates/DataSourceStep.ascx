<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-wizard-step">
    <h3>Data source</h3>
    <div class="sw-field"><label>Model name</label> <input type="text" cid="modelName" /></div>
    <div class="sw-field"><label>Command timeout (seconds)</label> <input type="text" cid="commandTimeout" /></div>
    <div class="sw-field"><label>Data provider</label> <asp:DropDownList ID="_selector" runat="server" cid="provider" />
        <a href="#" cid="editConnectionString">Connection string...</a></div>
    <div id="_content" runat="server" class="sw-providers"></div>
</div>
