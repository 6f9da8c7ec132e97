<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-wizard-step">
    <h3>Generating the model</h3>
    <div cid="progress" class="sw-progress"></div>
</div>
