// The deletion of a role that documents still name in their permissions: remove(role, onDelete)
// lists those documents and asks first; OK runs onDelete. A role that no document names any more
// is deleted at once.
SideWinder.define('SideWinder.RoleRelatedItemsDialog', SideWinder.Callbackable, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    remove: function (role, onDelete) {
        var self = this;
        this._done = onDelete;
        this.invoke('RoleHasUsers', { role: role }, function (values) {
            if (!values.hasUsers) {
                if (onDelete) { onDelete(); }
                return;
            }
            self._dialog.setStatus('', SideWinder.StatusListenerState.None);
            self._dialog.show();
            self._editor.show(role);
        });
    },
    _onDeleteButtonClick: function () {
        this._dialog.close();
        if (this._done) { this._done(); }
    }
});
