<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-JpLicenseDialog"></div>
