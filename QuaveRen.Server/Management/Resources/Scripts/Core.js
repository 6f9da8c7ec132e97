// The client side of the admin controls (namespace SideWinder): namespaces, classes, and the base of
// every control instance the server writes as "var _<uniqueId> = new SideWinder.<Type>({clientId,
// uniqueId}[, callback]);" followed by calls of its client properties ("instance.Name(value);").
var SideWinder = window.SideWinder || {};

SideWinder.namespace = function (name) {
    var target = window;
    var parts = name.split('.');
    for (var i = 0; i < parts.length; i++) {
        target[parts[i]] = target[parts[i]] || {};
        target = target[parts[i]];
    }
    return target;
};

// Declares SideWinder.<name> deriving from base (a constructor or null) with the given members.
SideWinder.define = function (name, base, members) {
    var ctor = function () {
        (base || SideWinder.Control).apply(this, arguments);
        if (this.constructed) {
            this.constructed.apply(this, arguments);
        }
    };
    ctor.prototype = Object.create((base || SideWinder.Control).prototype);
    ctor.prototype.constructor = ctor;
    for (var key in members) {
        if (members.hasOwnProperty(key)) {
            ctor.prototype[key] = members[key];
        }
    }
    var owner = SideWinder.namespace(name.substring(0, name.lastIndexOf('.')) || 'SideWinder');
    var existing = owner[name.substring(name.lastIndexOf('.') + 1)];
    // Static members written before the class (such as reflected enums) are kept.
    if (existing) {
        for (var member in existing) {
            if (existing.hasOwnProperty(member)) {
                ctor[member] = existing[member];
            }
        }
    }
    owner[name.substring(name.lastIndexOf('.') + 1)] = ctor;
    return ctor;
};

SideWinder.Control = function (options) {
    options = options || {};
    this.clientId = options.clientId;
    this.uniqueId = options.uniqueId;
};

SideWinder.Control.prototype = {
    get_element: function () {
        return document.getElementById(this.clientId);
    },
    init: function (options) {
        this._options = options;
    },
    // Client properties the server sets on many controls.
    Listener: function (listener) { this._listener = listener; },
    StatusListener: function (listener) { this._listener = listener; },
    Message: function (message) { this._message = message; },
    Messages: function (messages) { this._messages = messages; },
    State: function (state) { this._state = state; },
    Timeout: function (timeout) { this._timeout = timeout; },
    VisibleStates: function (states) { this._visibleStates = states; },
    BusyIndicatorContainerSelector: function (selector) { this._busySelector = selector; },
    EntityId: function (id) { this._entityId = id; },
    SelectedItemId: function (id) { this._selectedItemId = id; },
    // Reports a status to the listener (a status bar or message panel), if there is one.
    notify: function (message, state) {
        if (this._listener && this._listener.setStatus) {
            this._listener.setStatus(message, state);
        } else if (state === SideWinder.StatusListenerState.Error && message) {
            window.alert(message);
        }
    }
};

// Escapes text for HTML.
SideWinder.encode = function (text) {
    return String(text == null ? '' : text).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
};

// The base of the controls that host a dialog: initialize(dialog, ...parts) is written by the
// server, show(..., callback) opens the dialog, and its buttons close it and call the callback.
SideWinder.DialogHost = SideWinder.define('SideWinder.DialogHost', null, {
    initialize: function (dialog) {
        this._dialog = dialog;
        this._parts = Array.prototype.slice.call(arguments, 1);
    },
    show: function () {
        var args = Array.prototype.slice.call(arguments);
        this._done = typeof args[args.length - 1] === 'function' ? args.pop() : null;
        this._args = args;
        if (this._dialog) {
            this._dialog.show();
        }
    },
    close: function (done) {
        if (this._dialog) {
            this._dialog.close();
        }
        if (done && this._done) {
            this._done();
        }
    },
    _onApplyButtonClick: function () { this.close(true); },
    _onOkButtonClick: function () { this.close(true); },
    onOkButtonClick: function () { this.close(true); },
    _onYesButtonClick: function () { this.close(true); },
    _onNoButtonClick: function () { this.close(false); }
});
