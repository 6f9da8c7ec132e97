<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-dashboard">
    <h2>%Dashboard_Title%</h2>
    <asp:Repeater ID="_items" runat="server">
        <ItemTemplate>
            <a class='sw-tile <%# Eval("Style") %>' id='<%# Eval("Id") %>' href='<%# Eval("Url") %>'>
                <span class="sw-tile-title"><%# Eval("Title") %></span>
                <span class="sw-tile-data"><%# Eval("Data") %></span>
            </a>
        </ItemTemplate>
    </asp:Repeater>
    <p class="sw-agent-setup"><a id="_agentSetupLink" runat="server">%Dashboard_AgentSetup%</a></p>
</div>
