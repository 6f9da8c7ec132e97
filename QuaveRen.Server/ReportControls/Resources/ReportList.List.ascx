<%@ Control Language="C#" LinePragmas="false" %>
<div class="reportListItems"></div>
