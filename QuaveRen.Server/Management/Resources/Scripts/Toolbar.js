// The model editor's toolbar: its buttons (cid "button", the call of their "clientclick"
// attribute, disabled while the server says so: class aspNetDisabled or sw-disabled) and its title; refresh() asks the server for the
// title and the buttons' states, and hands the toolbar's data to onrefresh(data).
SideWinder.define('SideWinder.Toolbar', SideWinder.Callbackable, {
    constructed: function () {
        SideWinder.Callbackable.prototype.constructed.apply(this, arguments);
        var toolbar = this;
        $(function () { toolbar._bind(); });
    },
    _bind: function () {
        // The constructors of the base classes run constructed again: bind once.
        if (this._bound) {
            return;
        }
        this._bound = true;
        $(this.get_element()).find('[cid=button]').each(function () {
            var button = $(this);
            // The buttons have no images here: they show their tool tips.
            if (!$.trim(button.text())) {
                button.text(button.attr('title') || button.attr('id'));
            }
            button.click(function () {
                if (button.hasClass('aspNetDisabled') || button.hasClass('sw-disabled')) {
                    return;
                }
                new Function(button.attr('clientclick')).call(this, this);
            });
        });
    },
    refresh: function (target, done) {
        var toolbar = this;
        this.invoke('refresh', { target: target || 'all' }, function (values) {
            var data = values.data || {};
            if (data.Title != null) {
                $(toolbar.get_element()).find('[cid=title]').html(SideWinder.encode(data.Title));
            }
            for (var i = 0; i < (data.Buttons || []).length; i++) {
                var id = data.Buttons[i].Id;
                var button = $(toolbar.get_element()).find('[cid=button]').filter(function () {
                    return this.id === id || this.id.slice(-id.length - 1) === '_' + id;
                });
                button.toggleClass('sw-disabled', !data.Buttons[i].Enabled).removeClass('aspNetDisabled');
            }
            if (toolbar.onrefresh) {
                toolbar.onrefresh(data.Data);
            }
            if (done) {
                done(data);
            }
        });
    }
});
