// The members of a role: show(role, onApplied) lists every user with a check box for membership
// (the role Everyone is only shown: every user is in it); Apply sends the boxes to the server,
// closes the dialog and runs onApplied.
SideWinder.define('SideWinder.RoleUsersDialog', SideWinder.Callbackable, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (role, onApplied) {
        var self = this;
        this._done = onApplied;
        this._dialog.setStatus('', SideWinder.StatusListenerState.None);
        this.invoke('Show', { role: role }, function (values) {
            $('#_applyButton', $(self._dialog.get_element()).parent()).toggle(!!values.applyVisible);
            self._dialog.show();
            self._editor.show(role);
        });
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
