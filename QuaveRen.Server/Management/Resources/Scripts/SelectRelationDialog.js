// Picks a relation of an entity's table (the database's foreign keys and the view's logical
// relations): show(entityId, done) opens the list; OK hands the relation's name to done(name).
SideWinder.define('SideWinder.SelectRelationDialog', null, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
    },
    show: function (entityId, done) {
        var self = this;
        this._done = done;
        this._editor.show(entityId, null, function () { self._dialog.show(); });
    },
    onOkButtonClick: function () {
        var key = this._editor.getSelectionKey();
        if (!key) {
            return;
        }
        this._dialog.close();
        if (this._done) {
            // The key is "entityId>relation name".
            this._done(key.substring(key.indexOf('>') + 1));
        }
    }
});
