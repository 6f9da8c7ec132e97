// Keeps the session alive: calls the Ping command every Timeout milliseconds.
SideWinder.define('SideWinder.Pinger', SideWinder.Callbackable, {
    Timeout: function (timeout) {
        var self = this;
        if (this._timer) {
            window.clearInterval(this._timer);
        }
        if (timeout > 0) {
            this._timer = window.setInterval(function () { self.invoke('Ping', {}); }, timeout);
        }
    }
});
