// A status listener shows a message and a state (SideWinder.StatusListenerState) for the control
// that reports it: the status bar of a dialog, the message panel of a list.
SideWinder.define('SideWinder.IStatusListener', null, {
    setStatus: function (message, state) {
        this._message = message;
        this._state = state;
        var element = this.get_element();
        if (element) {
            // Messages may break their lines with <br/>; anything else is shown as text.
            element.innerHTML = SideWinder.encode(message || '').replace(/&lt;br\s*\/?&gt;/gi, '<br/>');
            element.className = 'sw-status sw-status-' + (state == null ? '' : state);
            element.style.display = message ? '' : 'none';
        }
    }
});
