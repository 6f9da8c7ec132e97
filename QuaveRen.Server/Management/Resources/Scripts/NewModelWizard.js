// The new-model wizard: step 1 names the model and connects to the database through the chosen
// provider's panel (BuildAndTest; a failure is reported in the status bar), step 2 lists its
// tables and views (Populate) to pick from, step 3 queues the generation (Generate) and follows
// the request (GetStatus) until the model exists, then goes to the model list.
SideWinder.define('SideWinder.NewModelWizard', SideWinder.Callbackable, {
    initialize: function (options, connectionStringDialog) {
        var wizard = this;
        this._options = options;
        this._connectionStringDialog = connectionStringDialog;
        this._providers = {};
        for (var i = 0; i < options.providers.length; i++) {
            this._providers[options.providers[i].name] = options.providers[i].value;
        }
        this._step = 0;
        $(function () { wizard._bind(); });
    },
    _root: function () { return $('#' + this._options.wizardId); },
    _stepElement: function (index) { return $('#' + this._options.wizardSteps[index]); },
    _find: function (cid) { return this._root().find('[cid=' + cid + ']'); },
    _bind: function () {
        var wizard = this;
        this._find('next').click(function () { wizard._next(); });
        this._find('back').click(function () { wizard._back(); });
        this._find('provider').change(function () { wizard._showProvider(); });
        this._find('editConnectionString').click(function () {
            wizard._connectionStringDialog.show('', wizard._find('commandTimeout').val(), function (provider) {
                wizard._find('provider').val(provider);
                wizard._showProvider();
            });
            return false;
        });
        this._find('selectAll').click(function () {
            wizard._find('tables').find('input[type=checkbox]').prop('checked', $(this).prop('checked'));
        });
        this._showProvider();
        this._show(0);
    },
    _provider: function () { return this._providers[this._find('provider').val()]; },
    _showProvider: function () {
        var name = this._find('provider').val();
        this._stepElement(0).find('.sw-providers > [cid]').each(function () {
            $(this).toggle($(this).attr('cid') === name);
        });
    },
    _show: function (index) {
        this._step = index;
        for (var i = 0; i < this._options.wizardSteps.length; i++) {
            this._stepElement(i).toggle(i === index);
        }
        this._find('back').prop('disabled', index !== 1);
        this._find('next').prop('disabled', index === 2);
    },
    _status: function (message, state) {
        this.notify(message, state);
    },
    _back: function () {
        if (this._step === 1) {
            this._force = false;
            this._show(0);
        }
    },
    _next: function () {
        if (this._step === 0) {
            this._connect();
        } else if (this._step === 1) {
            this._generate();
        }
    },
    _connect: function () {
        var wizard = this, options = this._options;
        var name = $.trim(this._find('modelName').val());
        if (!name) {
            return this._status(options.modelNameRequiredError, SideWinder.StatusListenerState.Error);
        }
        if (!new RegExp(options.modelNameRegExp).test(name)) {
            return this._status(options.modelNameError, SideWinder.StatusListenerState.Error);
        }
        this._status('Connecting...', SideWinder.StatusListenerState.Notification);
        this._provider().buildAndTest(function (connection) {
            wizard._connection = connection;
            wizard.invoke('Populate', { connection: connection }, function (values) {
                wizard._find('tables').html(values.tables);
                wizard._status('Select the tables and views of the model.', SideWinder.StatusListenerState.Notification);
                wizard._show(1);
            });
        }, function (message) {
            wizard._status(options.connectionError + SideWinder.encode(message), SideWinder.StatusListenerState.Error);
        });
    },
    _selectedItems: function () {
        var items = [];
        // Each row holds the check box (the cid "ds-item" is on it or on its span), an icon and
        // the name (schema.table) as the last span.
        this._find('tables').find('input[type=checkbox]:checked').each(function () {
            items.push($(this).closest('td').find('div').children('span').last().text());
        });
        return items;
    },
    _generate: function () {
        var wizard = this, options = this._options;
        var items = this._selectedItems();
        if (items.length === 0) {
            return this._status('Select at least one table or view.', SideWinder.StatusListenerState.Error);
        }
        this._status('Queuing the generation...', SideWinder.StatusListenerState.Notification);
        this.invoke('Generate', {
            name: $.trim(this._find('modelName').val()),
            connection: this._connection,
            commandTimeout: this._find('commandTimeout').val(),
            items: items.join(','),
            findRelations: this._find('findRelations').prop('checked'),
            force: !!this._force
        }, function (values) {
            if (values.isLongOperation && !values.requestId) {
                wizard._force = true;
                return wizard._status(options.longTimeWarning, SideWinder.StatusListenerState.Warning);
            }
            wizard._show(2);
            wizard._poll(values.requestId);
        });
    },
    _poll: function (requestId) {
        var wizard = this;
        this.invoke('GetStatus', { requestId: requestId }, function (values) {
            var state = Number(values.state);
            if (values.keepAlive) {
                wizard._status(values.message, state);
                wizard._find('progress').text(values.message || '');
                window.setTimeout(function () { wizard._poll(requestId); }, 2000);
            } else if (state === SideWinder.StatusListenerState.None) {
                wizard._status('The model is generated.', SideWinder.StatusListenerState.Notification);
                wizard._find('progress').text('The model is generated.');
                if (wizard._options.redirectUrl) {
                    window.location = wizard._options.redirectUrl;
                }
            } else {
                wizard._status(values.message, state);
                wizard._find('progress').text(values.message || '');
                wizard._find('back').prop('disabled', false);
                wizard._step = 1;
            }
        });
    }
});
