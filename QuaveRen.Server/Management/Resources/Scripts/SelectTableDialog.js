// Picks a table, view, stored procedure or query table of the model's database: show(done) opens
// the dialog with the list (the table collection of the view); OK hands the selected row's key
// ("type>binding") and its name to done(key, name).
SideWinder.define('SideWinder.SelectTableDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (done) {
        var self = this;
        this._done = done;
        this._editor.show('tables', null, function () { self._dialog.show(); });
    },
    onOkButtonClick: function () {
        var key = this._editor.getSelectionKey();
        if (!key) {
            return this.notify('Select a table.', SideWinder.StatusListenerState.Error);
        }
        var row = $(this._editor.get_element()).find('tr[selected=true]');
        var name = row.find('td[name="Friendly Name"]').text() || key.split('>')[1];
        this._dialog.close();
        if (this._done) {
            this._done(key, $.trim(name));
        }
    }
});
