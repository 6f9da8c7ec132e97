<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-security-filter-editor">
    <p><asp:Image ID="_helpIcon" runat="server" AlternateText="" /> <asp:HyperLink ID="_helpLink" runat="server" Target="_blank">Help</asp:HyperLink></p>
    <div class="sw-field"><label>Filter name</label> <input type="text" cid="filterName" /></div>
    <div class="sw-field"><label>Attribute</label> <input type="text" cid="attributeName" readonly="readonly" /> <asp:Button ID="_buttonSelectAttribute" runat="server" Text="..." UseSubmitBehavior="false" /></div>
    <div class="sw-field"><label>Comparison</label> <asp:DropDownList ID="_filterFunction" runat="server" cid="functionName" /></div>
    <div class="sw-field"><label>User context value</label> <asp:DropDownList ID="_userContextKey" runat="server" cid="userContextKey" /></div>
    <div class="sw-field"><label>Or an existing filter</label> <input type="text" cid="existingAttributeName" readonly="readonly" /> <asp:Button ID="_buttonSelectSecurityFilter" runat="server" Text="..." UseSubmitBehavior="false" /></div>
    <p cid="refCounter" style="display:none"><asp:Image ID="_refCounterImage" runat="server" AlternateText="" /> <span cid="refCounterMessage"></span></p>
</div>
