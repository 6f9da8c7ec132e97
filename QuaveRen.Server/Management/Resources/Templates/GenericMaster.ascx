<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-page sw-generic">
    <div class="sw-header">
        <asp:Image ID="_headerImg" runat="server" CssClass="sw-logo" AlternateText="QuaveRen Server" />
        <span class="sw-title">%GenericMaster_Title%</span>
    </div>
    <asp:Panel ID="_content" runat="server" CssClass="sw-content" />
    <div class="sw-footer">
        <asp:Image ID="_footerImg" runat="server" CssClass="sw-logo" AlternateText="" />
    </div>
</div>
