// The audit settings: initialize({providers: [{name, value: panel}], confirmationDialog, provider,
// connectionStringDialog, connectionString}) is written by the server. The chosen provider's
// panel shows; Connect builds its connection string and connects the audit database (Connect),
// and when the database has no audit tables yet asks to create them (CreateAuditDatabaseSchema).
// The check box turns auditing on and off (ToggleAuditing).
SideWinder.define('SideWinder.AuditConfigurationControl', SideWinder.Callbackable, {
    initialize: function (options) {
        var self = this;
        this._options = options;
        this._panels = {};
        $.each(options.providers || [], function (_, provider) { self._panels[provider.name] = provider.value; });
        $(function () { self._ready(); });
    },
    _text: function (name, fallback) {
        return window.SR && SR[name] ? SR[name]() : fallback;
    },
    _ready: function () {
        var self = this;
        var element = $(this.get_element());
        var selector = element.find('select[id$=_providerSelector]');
        if (this._options.provider) {
            selector.val(this._options.provider);
            if (this._options.connectionString && this._panels[this._options.provider]) {
                this._panels[this._options.provider].setValues(this._options.connectionString, '');
            }
        }
        var show = function () {
            element.find('div[cid]').filter(function () { return self._panels.hasOwnProperty($(this).attr('cid')); })
                .hide().filter('[cid="' + selector.val() + '"]').show();
        };
        selector.on('change', show);
        show();
        element.find('.sw-audit-connect').on('click', function () { self.connect(); });
        element.find('input[id$=_isEnabled]').on('click', function () {
            self.invoke('ToggleAuditing', { isTurnedOn: this.checked });
        });
    },
    _done: function () {
        this.notify(this._text('AuditConfiguration_Connected', 'The audit database is connected.'), SideWinder.StatusListenerState.Notification);
    },
    connect: function () {
        var self = this;
        var element = $(this.get_element());
        var panel = this._panels[element.find('select[id$=_providerSelector]').val()];
        this.notify('', SideWinder.StatusListenerState.None);
        panel.build(function (connectionString) {
            self.invoke('Connect', { expiresAfter: element.find('input[id$=_expiresAfter]').val(), connectionString: connectionString }, function (values) {
                if (!values.needsConfirmation) {
                    self._done();
                    element.find('input[id$=_isEnabled]').prop('checked', true);
                    return;
                }
                window[self._options.confirmationDialog].show(self._text('AuditConfiguration_CreateSchema', 'Create the audit tables'), '', '', function () {
                    self.invoke('CreateAuditDatabaseSchema', {}, function () {
                        self._done();
                        element.find('input[id$=_isEnabled]').prop('checked', true);
                    });
                });
            });
        });
    }
});
