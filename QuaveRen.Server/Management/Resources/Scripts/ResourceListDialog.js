// Lists the resources that use a document (the reports of a model, the schedules of a template):
// initialize(dialog, editor) is written by the server; show(title, key) opens the dialog with the
// collection editor showing the list of key.
SideWinder.define('SideWinder.ResourceListDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (title, key) {
        var dialog = this._dialog;
        this._editor.show(key, null, function () {
            dialog.show();
            $(dialog.get_element()).dialog('option', 'title', title);
        });
    }
});
