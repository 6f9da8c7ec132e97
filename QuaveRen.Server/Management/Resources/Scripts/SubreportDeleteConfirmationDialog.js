// Shown instead of the deletion of a subreport that other reports still use: show(name, id)
// lists the reports that use it; the report is not deleted.
SideWinder.define('SideWinder.SubreportDeleteConfirmationDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (name, id) {
        this._dialog.setStatus(name, SideWinder.StatusListenerState.Warning);
        this._dialog.show();
        this._editor.show(id);
    }
});
