// A jQuery UI dialog over the control's element: init({title, width, height, buttons, resizable,
// modal}) prepares it, show()/close() open and close it.
SideWinder.define('SideWinder.Dialog', null, {
    init: function (options) {
        this._options = options;
    },
    _dialog: function () {
        var element = $(this.get_element());
        if (!this._created) {
            var options = this._options || {};
            element.dialog({
                autoOpen: false,
                title: options.title,
                width: options.width || 'auto',
                height: options.height || 'auto',
                buttons: options.buttons || [],
                resizable: options.resizable,
                modal: options.modal
            });
            this._created = true;
        }
        return element;
    },
    show: function () {
        this._dialog().dialog('open');
    },
    close: function () {
        this._dialog().dialog('close');
    },
    setStatus: function (message, state) {
        var bar = $(this.get_element()).find('[id$=_statusBar]').get(0);
        if (bar) {
            SideWinder.IStatusListener.prototype.setStatus.call({ get_element: function () { return bar; } }, message, state);
        }
    }
});
