<%@ Control Language="C#" LinePragmas="false" %>
<div class="noflash">The designer needs the Adobe Flash Player, which is not installed in this browser.</div>
