// Edits a connection string as text: show(connection, commandTimeout, onAccept) opens the dialog;
// Accept has the server parse it (Parse: provider, the panel's values and the rest), fills that
// provider's panel and calls onAccept(providerName).
SideWinder.define('SideWinder.ConnectionStringDialog', SideWinder.Callbackable, {
    initialize: function (dialog, providers) {
        this._dialog = dialog;
        this._providers = {};
        for (var i = 0; i < providers.length; i++) {
            this._providers[providers[i].name] = providers[i].value;
        }
    },
    _text: function () {
        return $(this._dialog.get_element()).find('[cid=connectionString]');
    },
    show: function (connection, commandTimeout, onAccept) {
        this._commandTimeout = commandTimeout;
        this._onAccept = onAccept;
        this._text().val(connection || '');
        this.notify('', SideWinder.StatusListenerState.None);
        this._dialog.show();
    },
    onAcceptBtnClick: function () {
        var dialog = this;
        this.invoke('Parse', { connection: this._text().val(), commandTimeout: this._commandTimeout || '' }, function (values) {
            var panel = dialog._providers[values.provider];
            if (panel) {
                panel.setValues(values.parsedValues, values.rest);
            }
            dialog._dialog.close();
            if (dialog._onAccept) {
                dialog._onAccept(values.provider);
            }
        });
    }
});
