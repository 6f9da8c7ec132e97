// The new-user dialog: show(onCreated) opens it; Create sends the editor's fields to the server.
SideWinder.define('SideWinder.CreateUserWizard', SideWinder.Callbackable, {
    initialize: function (dialog, editorId) {
        this._dialog = dialog;
        this._editorId = editorId;
    },
    _field: function (name) {
        return $('#' + this._editorId).find('[id$="_' + name + '"]');
    },
    show: function (onCreated) {
        this._done = onCreated;
        $('#' + this._editorId).find('input').val('');
        this._dialog.show();
    },
    _onCreateButtonClick: function () {
        var self = this;
        this.invoke('Create', {
            name: this._field('name').val(),
            password: this._field('password').val(),
            confirmPassword: this._field('confirmPassword').val(),
            email: this._field('email').val(),
            description: this._field('description').val()
        }, function () {
            self._dialog.close();
            if (self._done) { self._done(); }
        }, function (error) {
            self._dialog.setStatus(error, SideWinder.StatusListenerState.Error);
        });
    }
});
