<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-TagTree" data-url="<%= ResolveUrl("~/docs/tags") %>"></div>
