// The message panel of a list: Messages([{Text, MessageType}]) is written by the server after an
// upload; the panel counts errors, warnings and messages and lists them, errors first.
SideWinder.define('SideWinder.MessagePanel', SideWinder.IStatusListener, {
    Messages: function (messages) {
        var self = this;
        this._messages = messages || [];
        $(function () { self._render(); });
    },
    _render: function () {
        var element = $(this.get_element());
        var types = SideWinder.MessageType;
        var count = function (type) {
            return $.grep(self._messages, function (m) { return m.MessageType === type; }).length;
        };
        var self = this;
        var label = function (name, fallback) {
            return window.SR && SR[name] ? SR[name]() : fallback;
        };
        element.find('[cid=errorFilter]').text(count(types.Error) + ' ' + label('MessagePanel_LabelErrors', 'errors'));
        element.find('[cid=warningFilter]').text(count(types.Warning) + ' ' + label('MessagePanel_LabelWarnings', 'warnings'));
        element.find('[cid=messageFilter]').text(count(types.Message) + ' ' + label('MessagePanel_LabelMessages', 'messages'));
        var list = element.find('[cid=messages]').empty();
        var css = {};
        css[types.Error] = 'sw-error';
        css[types.Warning] = 'sw-warning';
        css[types.Message] = 'sw-message';
        var sorted = this._messages.slice().sort(function (a, b) { return b.MessageType - a.MessageType; });
        $.each(sorted, function (_, message) {
            list.append($('<div/>').addClass(css[message.MessageType] || 'sw-message').text(message.Text));
        });
    }
});
