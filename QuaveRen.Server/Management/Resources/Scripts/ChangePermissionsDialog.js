// The permissions of documents: show(ids, onApplied) lists the roles with the permission each has
// on the documents (ids joined with ';'); Apply sends the chosen permissions to the server.
SideWinder.define('SideWinder.ChangePermissionsDialog', SideWinder.Callbackable, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (ids, onApplied) {
        this._done = onApplied;
        this._dialog.setStatus('', SideWinder.StatusListenerState.None);
        this._dialog.show();
        this._editor.show(ids);
    },
    _onApplyButtonClick: function () {
        var self = this;
        this._editor.update(function () {
            self._dialog.close();
            if (self._done) { self._done(); }
        }, function (error) {
            self._dialog.setStatus(error, SideWinder.StatusListenerState.Error);
        });
    }
});
