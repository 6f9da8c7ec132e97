// The relation (role) dialog: show(entityId, roleId, done) loads its content (loadContent): the
// name, the description and the relation, made of the related entity and pairs of columns (a new
// logical relation), or an existing relation of the database or view picked in the relation
// dialog (loadRelation). OK adds the role (create or add) and calls done().
SideWinder.define('SideWinder.RoleEditor', SideWinder.Callbackable, {
    initialize: function (dialog, dialogClientId, selectRelationDialog) {
        this._dialog = dialog;
        this._selectRelationDialog = selectRelationDialog;
    },
    _content: function () {
        return $(this._dialog.get_element()).find('[cid=dialogContent]');
    },
    _find: function (cid) {
        return this._content().find('[cid=' + cid + ']');
    },
    show: function (entityId, roleId, done) {
        var editor = this;
        this._entityId = entityId;
        this._roleId = roleId;
        this._relation = null;
        this._done = done;
        this.notify('', SideWinder.StatusListenerState.None);
        this.invoke('loadContent', { entityId: entityId, roleId: roleId || '' }, function (values) {
            editor._content().html(values.data);
            editor._bind();
            editor._dialog.show();
        });
    },
    _bind: function () {
        var editor = this;
        this._content().find('input[type=image]').on('click', function (e) { e.preventDefault(); });
        var editorTable = this._find('addRelationEditor');
        editorTable.find('td[table=target] select').first().change(function () {
            editor._loadTargetColumns($(this).val());
        });
        editorTable.on('change', 'tr[cid=columnsRow]:last td[table=source] select', function () {
            if ($(this).val()) {
                editor._addRow();
            }
        });
    },
    _loadTargetColumns: function (targetId) {
        var editor = this;
        var table = this._find('addRelationEditor');
        table.find('tr[cid=tablesRow] td[table=target]').attr('tableId', targetId || '');
        if (!targetId) {
            return;
        }
        this.invoke('loadColumns', { entityId: targetId }, function (values) {
            editor._targetColumns = values.data;
            table.find('tr[cid=columnsRow] td[table=target], tr[cid=templateRow] td[table=target]').each(function () {
                $(this).html(values.data).attr('loaded', 'true');
            });
        });
    },
    _addRow: function () {
        var table = this._find('addRelationEditor');
        var row = table.find('tr[cid=templateRow]').clone().attr('cid', 'columnsRow').show();
        table.find('tr[cid=templateRow]').before(row);
    },
    Delete: function (element) {
        $(element).closest('tr').remove();
    },
    onSelectRelationClick: function () {
        var editor = this;
        this._selectRelationDialog.show(this._entityId, function (relationName) {
            editor.invoke('loadRelation', { relationName: relationName, entityId: editor._entityId }, function (values) {
                if (!values.data) {
                    return editor.notify('The relation is not found.', SideWinder.StatusListenerState.Error);
                }
                editor._relation = relationName;
                editor._find('addRelationEditor').replaceWith(values.data);
                editor._find('relationLabel').val(relationName).closest('table').show();
            });
        });
        return false;
    },
    _columns: function (side) {
        var table = this._find('addRelationEditor');
        var tableId = table.find('tr[cid=tablesRow] td[table=' + side + ']').attr('tableId');
        var columns = $.map(table.find('tr[cid=columnsRow] td[table=' + side + '] select'), function (select) {
            return $(select).val() || null;
        });
        return '[' + tableId + '::$' + columns.join('$') + '$]';
    },
    onOkButtonClick: function () {
        var editor = this;
        var name = $.trim(this._find('relationName').val());
        var description = this._find('description').val() || '';
        var done = function () {
            editor._dialog.close();
            if (editor._done) {
                editor._done();
            }
        };
        if (this._relation) {
            var cells = this._find('addRelationEditor').find('tr[cid=tablesRow] td');
            this.invoke('add', {
                name: name, description: description,
                sourceId: cells.filter('[table=source]').attr('tableId'),
                targetId: cells.filter('[table=target]').attr('tableId'),
                relation: this._relation, roleId: this._roleId || ''
            }, done);
        } else {
            this.invoke('create', {
                name: name, description: description,
                baseData: this._columns('source'), relatedData: this._columns('target'),
                roleId: this._roleId || ''
            }, done);
        }
    }
});
