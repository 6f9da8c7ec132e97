// The entity dialog: show(entityId, done) opens it for an existing entity (null: a new one);
// the source is a table chosen in the table dialog or an SQL query (verified on the server);
// the columns and the first rows of the source are previewed; OK saves (Save) and calls done().
SideWinder.define('SideWinder.EntityEditor', SideWinder.Callbackable, {
    initialize: function (dialog, selectTableDialog) {
        var editor = this;
        this._dialog = dialog;
        this._selectTableDialog = selectTableDialog;
        $(function () { editor._bind(); });
    },
    _find: function (cid) {
        return $(this._dialog.get_element()).find('[cid=' + cid + ']');
    },
    _bind: function () {
        var editor = this;
        this._find('selectTable').click(function () {
            editor._selectTableDialog.show(function (key, name) {
                editor._table = key;
                editor._find('table').val(name);
                editor._find('fromTable').prop('checked', true);
                if (!editor._find('name').val()) {
                    editor._find('name').val(name);
                }
            });
        });
        this._find('query').on('input', function () {
            editor._find('fromQuery').prop('checked', true);
            editor._find('verified').hide();
            editor._find('notVerified').hide();
        });
        this._find('verify').click(function () { editor._verify(); });
        this._find('columns').click(function () { editor._preview(true); });
        this._find('data').click(function () { editor._preview(false); });
    },
    _source: function () {
        return this._find('fromQuery').prop('checked')
            ? { query: this._find('query').val() }
            : { table: this._table || '' };
    },
    show: function (entityId, done) {
        var editor = this;
        this._entityId = entityId;
        this._done = done;
        this._table = null;
        this._find('name').val('');
        this._find('description').val('');
        this._find('table').val('');
        this._find('query').val('');
        this._find('preview').empty();
        this._find('verified').hide();
        this._find('notVerified').hide();
        this._find('fromTable').prop('checked', true);
        this.notify('', SideWinder.StatusListenerState.None);
        this._find('selectTable').prop('disabled', !!entityId);
        if (!entityId) {
            this._dialog.show();
            return;
        }
        this.invoke('Load', { entityId: entityId }, function (values) {
            editor._find('name').val(values.name);
            editor._find('description').val(values.description);
            editor._table = values.table;
            editor._find('table').val(values.tableName);
            editor._find('query').val(values.query);
            editor._find(values.query ? 'fromQuery' : 'fromTable').prop('checked', true);
            editor._dialog.show();
        });
    },
    _verify: function () {
        var editor = this;
        this.invoke('Verify', { query: this._find('query').val() }, function () {
            editor._find('verified').show();
            editor._find('notVerified').hide();
        }, function (message) {
            editor._find('verified').hide();
            editor._find('notVerified').show();
            editor.notify(message, SideWinder.StatusListenerState.Error);
        });
    },
    _preview: function (schemaOnly) {
        var editor = this;
        var args = this._source();
        args.schemaOnly = schemaOnly ? 'true' : 'false';
        this.notify('', SideWinder.StatusListenerState.None);
        this.invoke('Preview', args, function (values) {
            editor._find('preview').html(values.data);
        });
    },
    onOkButtonClick: function () {
        var editor = this;
        var args = this._source();
        args.entityId = this._entityId || '';
        args.name = $.trim(this._find('name').val());
        args.description = this._find('description').val();
        this.invoke('Save', args, function () {
            editor._dialog.close();
            if (editor._done) {
                editor._done();
            }
        });
    }
});
