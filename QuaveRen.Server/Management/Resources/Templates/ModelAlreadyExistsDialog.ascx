<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-ModelAlreadyExistsDialog"></div>
