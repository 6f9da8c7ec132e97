// Builds the model's connection string with the data providers' panels: show(connection, done)
// fills the panel of its provider (Parse); Test tests the panel's connection; Accept builds and
// tests it and hands it to done(connection).
SideWinder.define('SideWinder.ConnectionBuilderDialog', SideWinder.Callbackable, {
    initialize: function (dialog, contentId, providers) {
        var builder = this;
        this._dialog = dialog;
        this._contentId = contentId;
        this._providers = {};
        for (var i = 0; i < providers.length; i++) {
            this._providers[providers[i].name] = providers[i].value;
        }
        $(function () {
            builder._selector().change(function () { builder._showProvider(); });
            builder._showProvider();
        });
    },
    _content: function () { return $('#' + this._contentId); },
    _selector: function () { return this._content().find('select[cid=selector]'); },
    _provider: function () { return this._providers[this._selector().val()]; },
    _showProvider: function () {
        var name = this._selector().val();
        this._content().children('[cid]').each(function () {
            $(this).toggle($(this).attr('cid') === name);
        });
    },
    show: function (connection, done) {
        var builder = this;
        this._done = done;
        this.notify('', SideWinder.StatusListenerState.None);
        if (!connection) {
            this._dialog.show();
            return;
        }
        this.invoke('Parse', { connection: connection }, function (values) {
            var panel = builder._providers[values.provider];
            if (panel) {
                builder._selector().val(values.provider);
                panel.setValues(values.parsedValues, values.rest);
            }
            builder._showProvider();
            builder._dialog.show();
        });
    },
    onTestBtnClick: function () {
        var builder = this;
        this._provider().test(function () {
            builder.notify('The connection works.', SideWinder.StatusListenerState.Notification);
        }, function (message) {
            builder.notify(message, SideWinder.StatusListenerState.Error);
        });
    },
    onAcceptBtnClick: function () {
        var builder = this;
        this._provider().buildAndTest(function (connection) {
            builder._dialog.close();
            if (builder._done) {
                builder._done(connection);
            }
        }, function (message) {
            builder.notify(message, SideWinder.StatusListenerState.Error);
        });
    }
});
