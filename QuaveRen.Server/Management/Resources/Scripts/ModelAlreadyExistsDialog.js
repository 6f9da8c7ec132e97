// Asks what to do with an uploaded model whose name (or identity) is taken: show(name, onNew,
// onReplace) opens the dialog; New and Replace call their handlers (postbacks), closing it
// otherwise tells the server to forget the upload (Cancel).
SideWinder.define('SideWinder.ModelAlreadyExistsDialog', SideWinder.Callbackable, {
    initialize: function (dialog) {
        this._dialog = dialog;
    },
    show: function (name, onNew, onReplace) {
        var self = this;
        this._onNew = onNew;
        this._onReplace = onReplace;
        this._chosen = false;
        $(this._dialog.get_element()).find('.sw-ModelAlreadyExistsDialog').html('<p>The model "' + SideWinder.encode(name) + '" already exists. Create a new model, or replace the existing one?</p>');
        this._dialog.show();
        $(this._dialog.get_element()).one('dialogclose', function () {
            if (!self._chosen) {
                self.invoke('Cancel', {});
            }
        });
    },
    _choose: function (handler) {
        this._chosen = true;
        this._dialog.close();
        if (handler) {
            handler();
        }
    },
    _onNewButtonClick: function () { this._choose(this._onNew); },
    _onReplaceButtonClick: function () { this._choose(this._onReplace); }
});
