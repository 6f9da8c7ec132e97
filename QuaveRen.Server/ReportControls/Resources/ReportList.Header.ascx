<%@ Control Language="C#" LinePragmas="false" %>
<table class="reportListTable"><tr><th>Report</th><th>Modified</th><th>Open as</th></tr>
