// The columns of an entity's table, to bind a new attribute to one of them: init(multi) is
// written by the server; show(entityId) lists them (check boxes); commit(name, description,
// done) adds the attribute for the checked column.
SideWinder.define('SideWinder.ColumnSelector', SideWinder.Callbackable, {
    init: function (allowMultiSelection) {
        this._multi = allowMultiSelection;
    },
    _content: function () {
        return $(this.get_element()).find('[cid=content]');
    },
    show: function (entityId, done) {
        var selector = this;
        this._entityId = entityId;
        this.invoke('show', { entityId: entityId }, function (values) {
            selector._content().html(values.data || '');
            if (!selector._multi) {
                selector._content().find('input[type=checkbox]').click(function () {
                    selector._content().find('input[type=checkbox]').not(this).prop('checked', false);
                });
            }
            if (done) {
                done.call(selector);
            }
        });
    },
    getSelection: function () {
        return $.map(this._content().find('input[type=checkbox]:checked'), function (box) { return $(box).attr('colname'); });
    },
    commit: function (name, description, done, fail) {
        this.invoke('commit', { entityId: this._entityId, name: name, description: description || '', expression: this.getSelection()[0] || '' }, done, fail);
    }
});
