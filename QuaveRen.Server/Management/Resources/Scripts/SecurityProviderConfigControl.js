// The security provider settings: initialize(uniqueId, providerListId, applyButtonId, dialog,
// ldapRowHtml) is written by the server. Choosing another provider asks first and posts the page
// back (the server shows that provider's settings); apply() posts the settings back as an "apply"
// request {CommandName, CommandArgs: [{Key, Value}]} ($provider and one entry per setting);
// testProvider() signs the test user in with the settings on the page (the testProvider command);
// addRow/removeRow edit the LDAP user-context attributes.
SideWinder.define('SideWinder.SecurityProviderConfigControl', SideWinder.Callbackable, {
    initialize: function (uniqueId, providerListId, applyButtonId, dialog, ldapRowHtml) {
        var self = this;
        this._uniqueId = uniqueId;
        this._providerListId = providerListId;
        this._dialog = dialog;
        this._ldapRowHtml = ldapRowHtml;
        $(function () {
            var list = $('#' + providerListId);
            self._provider = list.val();
            list.on('change', function () {
                $(dialog.get_element()).one('dialogclose', function () {
                    if (!self._switching) { list.val(self._provider); }
                });
                dialog.show();
            });
        });
    },
    onSwitchConfirmed: function () {
        this._switching = true;
        this._dialog.close();
        $('#' + this._providerListId).closest('form')[0].submit();
    },
    // The settings on the page as the arguments of a request.
    _settings: function () {
        var args = [{ Key: '$provider', Value: $('#' + this._providerListId).val() }];
        $(this.get_element()).find('tr.sps-setting-row').each(function () {
            var nameCell = $(this).find('td.sps-name');
            var nameBox = nameCell.find('input');
            var name = (nameCell.attr('setting-prefix') || '') + (nameBox.length ? nameBox.val() : nameCell.attr('setting-name'));
            var valueBox = $(this).find('td.sps-value input');
            var value = valueBox.is(':checkbox') ? String(valueBox.is(':checked')) : valueBox.val();
            if (name) { args.push({ Key: name, Value: value }); }
        });
        return args;
    },
    apply: function () {
        __doPostBack(this._uniqueId, JSON.stringify({ CommandName: 'apply', CommandArgs: this._settings() }));
        return false;
    },
    testProvider: function () {
        var element = $(this.get_element());
        var results = element.find('.sps-test-result');
        results.val('');
        this.invoke('testProvider', {
            testLogin: element.find('input.sps-test-login').val(),
            testPassword: element.find('input.sps-test-password').val(),
            testProviderSettings: JSON.stringify({ CommandName: 'test', CommandArgs: this._settings() })
        }, function (values) {
            results.val(values.testResult);
        }, function (error) {
            results.val(error);
        });
    },
    addRow: function (e) {
        $(e.target || e.srcElement).closest('tr').before($(this._ldapRowHtml).filter('tr').addBack().filter('tr').first());
        if (e.preventDefault) { e.preventDefault(); }
    },
    removeRow: function (e) {
        $(e.target || e.srcElement).closest('tr').remove();
        if (e.preventDefault) { e.preventDefault(); }
    }
});
