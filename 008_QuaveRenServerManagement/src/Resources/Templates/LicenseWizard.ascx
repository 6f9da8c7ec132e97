<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-LicenseWizard"></div>
