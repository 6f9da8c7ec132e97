// The password change of the user list: show(user, dialog) fills the panel of the dialog, change()
// sends the new password (typed twice) to the Change command.
SideWinder.define('SideWinder.ResetPasswordPanel', SideWinder.Callbackable, {
    _field: function (cid) {
        return $(this.get_element()).find('[cid=' + cid + ']');
    },
    show: function (user, dialog) {
        this._user = user;
        this._dialog = dialog;
        this._field('user').text(user);
        this._field('pwd').val('');
        this._field('pwd2').val('');
        this.notify('', SideWinder.StatusListenerState.None);
    },
    change: function () {
        var self = this;
        var password = this._field('pwd').val();
        if (!password) {
            this.notify('Enter the new password.', SideWinder.StatusListenerState.Error);
            return;
        }
        if (password !== this._field('pwd2').val()) {
            this.notify('The password and its confirmation do not match.', SideWinder.StatusListenerState.Error);
            return;
        }
        this.invoke('Change', { username: this._user, newPwd: password }, function (values) {
            if (values.isSuccess) {
                if (self._dialog) { self._dialog.close(); }
            } else {
                self.notify(values.message, SideWinder.StatusListenerState.Error);
            }
        });
    }
});
