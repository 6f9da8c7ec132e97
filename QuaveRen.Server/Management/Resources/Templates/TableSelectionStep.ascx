<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-wizard-step">
    <h3>Tables and views</h3>
    <div class="sw-field"><label><input type="checkbox" cid="selectAll" /> Select all</label>
        <label><input type="checkbox" cid="findRelations" checked="checked" /> Find relations</label></div>
    <div cid="tables" class="sw-table-list"></div>
</div>
