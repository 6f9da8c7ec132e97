// The status bar of a dialog: init(cssOfStates) is written by the server, then Message/State set
// what it shows; setStatus(message, state) is how the dialog's parts report.
SideWinder.define('SideWinder.StatusBar', SideWinder.IStatusListener, {
    Message: function (message) {
        this.setStatus(message, this._state);
    },
    State: function (state) {
        this.setStatus(this._message, state);
    }
});
