// Reports a control's status into a message panel: init(panel, count) (the panel keeps the last
// count messages); a notification becomes a message, a warning a warning, an error an error.
SideWinder.define('SideWinder.MessagePanelStatusListener', null, {
    init: function (panel, count) {
        this._panel = panel;
        this._count = count;
    },
    setStatus: function (message, state) {
        if (!this._panel || !message || state === SideWinder.StatusListenerState.None) {
            return;
        }
        var type = state === SideWinder.StatusListenerState.Error ? 3 : state === SideWinder.StatusListenerState.Warning ? 2 : 1;
        this._panel.add(message, type);
        while (this._count && this._panel._list.length > this._count) {
            this._panel._list.shift();
        }
        this._panel._render();
    }
});
