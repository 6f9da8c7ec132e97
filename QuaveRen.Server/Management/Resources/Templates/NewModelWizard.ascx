<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-new-model-wizard">
    <h2>New model</h2>
    <table id="_wizard" runat="server" class="sw-wizard">
        <tr><td id="_content" runat="server" class="sw-wizard-content"></td></tr>
        <tr><td class="sw-wizard-buttons">
            <button type="button" cid="back">Back</button>
            <button type="button" cid="next">Next</button>
        </td></tr>
    </table>
</div>
