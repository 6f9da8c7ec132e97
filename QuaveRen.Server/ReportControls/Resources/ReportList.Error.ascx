<%@ Control Language="C#" LinePragmas="false" %>
<div class="reportListMessage reportListError">The report list could not be loaded: <span class="reportListErrorText"></span></div>
