// The roles of a user: show(user) lists every role with a check box for the user's membership,
// Apply sends the boxes to the server and closes the dialog.
SideWinder.define('SideWinder.UserRolesDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (user) {
        this._dialog.setStatus('', SideWinder.StatusListenerState.None);
        this._dialog.show();
        this._editor.show(user);
    },
    _onApplyButtonClick: function () {
        var self = this;
        this._editor.update(function () {
            self._dialog.close();
        }, function (error) {
            self._dialog.setStatus(error, SideWinder.StatusListenerState.Error);
        });
    }
});
