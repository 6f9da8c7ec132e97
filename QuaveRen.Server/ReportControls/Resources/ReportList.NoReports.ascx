<%@ Control Language="C#" LinePragmas="false" %>
<div class="reportListMessage">There are no reports.</div>
