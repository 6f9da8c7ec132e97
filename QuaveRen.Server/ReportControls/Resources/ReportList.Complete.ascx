<%@ Control Language="C#" LinePragmas="false" %>
<div class="reportListMessage"></div>
