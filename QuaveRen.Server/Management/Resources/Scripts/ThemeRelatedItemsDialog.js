// The deletion of a theme that reports use: show(name, id, onDelete) lists those reports and
// asks first; Delete runs onDelete.
SideWinder.define('SideWinder.ThemeRelatedItemsDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (name, id, onDelete) {
        this._done = onDelete;
        this._dialog.setStatus(name, SideWinder.StatusListenerState.Warning);
        this._dialog.show();
        this._editor.show(id);
    },
    _onDeleteButtonClick: function () {
        this._dialog.close();
        if (this._done) { this._done(); }
    }
});
