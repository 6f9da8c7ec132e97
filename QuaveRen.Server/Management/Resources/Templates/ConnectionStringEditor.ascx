<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-connection-string-editor">
    <div class="sw-field"><label>Connection string</label></div>
    <textarea cid="connectionString" rows="6" cols="55"></textarea>
</div>
