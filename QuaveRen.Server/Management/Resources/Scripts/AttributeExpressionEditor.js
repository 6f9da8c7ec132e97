// An attribute computed by an SQL expression: validate and preview it (schema or data) against
// the database. As a dialog: show(entityId, attributeId, done) loads the attribute and OK saves
// it; as the attribute wizard's page: setEntity(entityId), then commit(name, description, done).
SideWinder.define('SideWinder.AttributeExpressionEditor', SideWinder.Callbackable, {
    initialize: function (dialog) {
        var editor = this;
        this._dialog = dialog;
        $(function () { editor._bind(); });
    },
    _find: function (cid) {
        return $(this.get_element()).find('[cid=' + cid + ']');
    },
    _bind: function () {
        var editor = this;
        this._find('validate').click(function () { editor._preview(true, 'The expression is valid.'); });
        this._find('previewSchema').click(function () { editor._preview(true); });
        this._find('previewData').click(function () { editor._preview(false); });
        // The wizard asks for the name and description on its first page.
        if (!this._dialog) {
            this._find('name').closest('tr').hide();
            this._find('description').closest('tr').hide();
        }
    },
    setEntity: function (entityId) {
        this._entityId = entityId;
        this._attributeId = null;
        this._find('expression').val('').prop('disabled', false);
        this._find('preview').empty();
    },
    _preview: function (schemaOnly, message) {
        var editor = this;
        this.invoke('Preview', { entityId: this._entityId, expression: this._find('expression').val(), schemaOnly: schemaOnly ? 'true' : 'false' }, function (values) {
            editor._find('preview').html(message ? SideWinder.encode(message) : values.data);
        });
    },
    show: function (entityId, attributeId, done) {
        var editor = this;
        this.setEntity(entityId);
        this._attributeId = attributeId;
        this._done = done;
        this.notify('', SideWinder.StatusListenerState.None);
        this.invoke('Load', { attributeId: attributeId }, function (values) {
            editor._find('name').val(values.name);
            editor._find('description').val(values.description);
            editor._find('expression').val(values.expression).prop('disabled', !values.isExpression);
            editor._dialog.show();
        });
    },
    commit: function (name, description, done, fail) {
        this.invoke('Save', { entityId: this._entityId, attributeId: this._attributeId || '', name: name, description: description, expression: this._find('expression').val() }, done, fail);
    },
    onOkButtonClick: function () {
        var editor = this;
        this.commit($.trim(this._find('name').val()), this._find('description').val(), function () {
            editor._dialog.close();
            if (editor._done) {
                editor._done();
            }
        });
    }
});
