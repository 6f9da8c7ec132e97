// The properties of the selected model item: show(key) asks the server for them ("model" or the
// id of an entity, attribute or role); update(field, value) sends a change (the editors of the
// rows call it) and shows the server's rendering of the value, or the error with a reset link;
// onupdate(field) tells the editor about a change.
SideWinder.define('SideWinder.PropertyEditor', SideWinder.Callbackable, {
    _content: function () {
        return $(this.get_element()).find('[cid=editorContent]');
    },
    getKey: function () { return this._key; },
    show: function (key, done) {
        var editor = this;
        this._key = key;
        this.invoke('Show', { itemKey: key }, function (values) {
            editor._content().html(values.data || '');
            if (done) {
                done.call(editor);
            }
        });
    },
    refresh: function (done) {
        if (this._key) {
            this.show(this._key, done);
        }
    },
    clear: function () {
        this._key = null;
        this._content().empty();
    },
    _row: function (field) {
        return this._content().find('tr').filter(function () { return $(this).attr('property') === field; });
    },
    update: function (field, value) {
        var editor = this;
        var row = this._row(field);
        this.invoke('Update', { itemKey: this._key, field: field, value: value }, function (values) {
            row.find('[cid=error]').hide().text('');
            row.find('[cid=reset]').hide();
            row.find('[cid=value]').html(values.renderedValue);
            row.attr('originalValue', values.value);
            if (editor.onupdate) {
                editor.onupdate(field);
            }
        }, function (message) {
            row.find('[cid=error]').html(SideWinder.encode(message).replace(/&lt;br\s*\/?&gt;/gi, '<br/>')).show();
            row.find('[cid=reset]').show();
            editor.notify(message, SideWinder.StatusListenerState.Error);
        });
    },
    _resetValue: function (field) {
        this.update(field, this._row(field).attr('originalValue'));
        return false;
    }
});
