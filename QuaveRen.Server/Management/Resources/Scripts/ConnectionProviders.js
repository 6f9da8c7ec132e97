// The connection panels of the data providers (one script for all of them): a panel's inputs carry
// cid attributes named as the arguments of its Build/BuildAndTest/Test commands; setValues fills
// them from the "cid:value;..." text of the server's Parse (backslash escapes) and keeps the
// settings the panel has no input for ("rest"), which Build appends again.
SideWinder.splitEscaped = function (text, delimiter) {
    var parts = [], current = '', escaped = false;
    if (text == null || text === '') {
        return parts;
    }
    for (var i = 0; i < text.length; i++) {
        var c = text.charAt(i);
        if (escaped) {
            current += c;
            escaped = false;
        } else if (c === '\\') {
            escaped = true;
        } else if (c === delimiter) {
            parts.push(current);
            current = '';
        } else {
            current += c;
        }
    }
    parts.push(current);
    return parts;
};

SideWinder.define('SideWinder.ProviderPanel', SideWinder.Callbackable, {
    initialize: function () {
        this._rest = '';
    },
    _inputs: function () {
        return $(this.get_element()).find('[cid]');
    },
    // The values of the inputs by cid (a radio list gives its checked value).
    values: function () {
        var values = {};
        this._inputs().each(function () {
            var input = $(this);
            var cid = input.attr('cid');
            if (input.is('table, span, div')) {
                var checked = input.find('input:checked');
                values[cid] = checked.length ? checked.val() : '';
            } else {
                values[cid] = input.val();
            }
        });
        values.rest = this._rest || '';
        return values;
    },
    setValues: function (parsedValues, rest) {
        var panel = this;
        this._inputs().each(function () {
            if (!$(this).is('table, span, div')) {
                $(this).val($(this).attr('cid') === 'port' ? $(this).val() : '');
            }
        });
        var pairs = SideWinder.splitEscaped(parsedValues, ';');
        for (var i = 0; i < pairs.length; i++) {
            var pair = SideWinder.splitEscaped(pairs[i], ':');
            var input = panel._inputs().filter('[cid="' + pair[0] + '"]');
            if (input.is('table, span, div')) {
                input.find('input[value="' + pair[1] + '"]').prop('checked', true);
            } else {
                input.val(pair[1]);
            }
        }
        this._rest = rest || '';
    },
    _busy: function (on) {
        var container = $(this._busySelector || this.get_element());
        container.toggleClass('sw-busy', on);
        container.css('cursor', on ? 'wait' : '');
    },
    _call: function (command, onSuccess, onFail) {
        var panel = this;
        this._busy(true);
        this.invoke(command, this.values(), function (values) {
            panel._busy(false);
            if (onSuccess) {
                onSuccess.call(panel, values.connection);
            }
        }, function (message) {
            panel._busy(false);
            if (onFail) {
                onFail.call(panel, message);
            } else {
                panel.notify(message, SideWinder.StatusListenerState.Error);
            }
        });
    },
    build: function (onSuccess, onFail) { this._call('Build', onSuccess, onFail); },
    buildAndTest: function (onSuccess, onFail) { this._call('BuildAndTest', onSuccess, onFail); },
    test: function (onSuccess, onFail) { this._call('Test', onSuccess, onFail); }
});

SideWinder.define('SideWinder.MsSqlProvider', SideWinder.ProviderPanel, {});
SideWinder.define('SideWinder.MySqlProvider', SideWinder.ProviderPanel, {});
SideWinder.define('SideWinder.OracleProvider', SideWinder.ProviderPanel, {});
SideWinder.define('SideWinder.PostgreSqlProvider', SideWinder.ProviderPanel, {});
SideWinder.define('SideWinder.CtreeAceProvider', SideWinder.ProviderPanel, {});
SideWinder.define('SideWinder.CustomDataProvider', SideWinder.ProviderPanel, {});
