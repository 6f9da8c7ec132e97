// The message panel of a list or of the model editor: Messages([{Text, MessageType}]) (a JSON
// array, MessageType 1 message, 2 warning, 3 error) shows them with a count of each kind;
// add(text, type) appends one, clear() empties it.
SideWinder.define('SideWinder.MessagePanel', null, {
    _classes: { 1: 'sw-message', 2: 'sw-warning', 3: 'sw-error' },
    // The server writes the calls before the panel's markup: it is drawn once the page is ready.
    constructed: function () {
        var panel = this;
        $(function () { panel._ready = true; panel._render(); });
    },
    Messages: function (messages) {
        if (typeof messages === 'string') {
            messages = messages ? JSON.parse(messages) : [];
        }
        this._list = [];
        this._render();
        for (var i = 0; i < (messages || []).length; i++) {
            this.add(messages[i].Text, messages[i].MessageType);
        }
    },
    clear: function () {
        this._list = [];
        this._render();
    },
    add: function (text, type) {
        this._list = this._list || [];
        this._list.push({ Text: text, MessageType: type || 1 });
        this._render();
    },
    _render: function () {
        if (!this._ready) {
            return;
        }
        var element = $(this.get_element());
        var list = element.find('[cid=messages]').empty();
        var counts = { 1: 0, 2: 0, 3: 0 };
        for (var i = 0; i < (this._list || []).length; i++) {
            var message = this._list[i];
            counts[message.MessageType] = (counts[message.MessageType] || 0) + 1;
            $('<div/>').addClass(this._classes[message.MessageType] || 'sw-message')
                .html(SideWinder.encode(message.Text).replace(/&lt;br\s*\/?&gt;/gi, '<br/>')).appendTo(list);
        }
        var labels = element.find('[cid=errorFilter]');
        element.find('[cid=errorFilter]').text(counts[3] + ' ' + labels.text().replace(/^\d+\s*/, ''));
        labels = element.find('[cid=warningFilter]');
        labels.text(counts[2] + ' ' + labels.text().replace(/^\d+\s*/, ''));
        labels = element.find('[cid=messageFilter]');
        labels.text(counts[1] + ' ' + labels.text().replace(/^\d+\s*/, ''));
        element.toggle((this._list || []).length > 0);
    }
});
