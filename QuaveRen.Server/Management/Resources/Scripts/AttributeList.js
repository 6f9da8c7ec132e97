// The attributes of an entity: show(entityId, deletePermit, aggregatesOnly) asks the server for
// the list; clicking an attribute selects it (onselect(attributeId)), its remove button deletes
// it (ondelete(attributeId)), the glyph of an attribute with variations opens them.
SideWinder.define('SideWinder.AttributeList', SideWinder.Callbackable, {
    _content: function () {
        return $(this.get_element()).find('[cid=content]');
    },
    getEntityId: function () { return this._entityId; },
    getAttributeId: function () { return this._attributeId; },
    show: function (entityId, deletePermit, aggregatesOnly, done) {
        var list = this;
        this._entityId = entityId;
        this._attributeId = null;
        var args = { entityId: entityId };
        if (deletePermit != null) {
            args.deletePermit = deletePermit ? 'true' : 'false';
            if (aggregatesOnly != null) {
                args.aggregatesOnly = aggregatesOnly ? 'true' : 'false';
            }
        }
        this.invoke('show', args, function (values) {
            list._render(values.data);
            if (done) {
                done.call(list, values);
            }
        });
    },
    refresh: function (done) {
        var selected = this._attributeId;
        var list = this;
        this.show(this._entityId, null, null, function () {
            if (selected) {
                list._mark(selected);
            }
            if (done) {
                done.call(list);
            }
        });
    },
    clear: function () {
        this._entityId = null;
        this._attributeId = null;
        this._content().empty();
    },
    _render: function (html) {
        var list = this;
        var content = this._content().html(html || '');
        content.find('li').click(function (e) {
            e.stopPropagation();
            var item = $(this);
            if ($(e.target).is('[collapseglyph]')) {
                item.children('ul').toggle();
                $(e.target).toggleClass('sw-collapsed sw-expanded');
                return;
            }
            if ($(e.target).is('[removebtn]')) {
                list._delete(item.attr('attributeId'));
                return;
            }
            if (item.hasClass('sw-non-selectable')) {
                return;
            }
            list.select(item.attr('attributeId'));
        });
        content.find('[removebtn]').attr('title', 'Delete').text('\u2716');
        content.find('[collapseglyph].sw-collapsed').text('+');
    },
    _mark: function (attributeId) {
        this._attributeId = attributeId;
        this._content().find('li').removeClass('sw-selected');
        this._content().find('li[attributeId="' + attributeId + '"]').addClass('sw-selected');
    },
    select: function (attributeId) {
        var list = this;
        this.invoke('select', { entityId: this._entityId, attributeId: attributeId }, function () {
            list._mark(attributeId);
            if (list.onselect) {
                list.onselect(attributeId);
            }
        });
    },
    _delete: function (attributeId) {
        var list = this;
        if (!window.confirm('Delete the attribute?')) {
            return;
        }
        this.invoke('delete', { entityId: this._entityId, attributeId: attributeId }, function () {
            if (list._attributeId === attributeId) {
                list._attributeId = null;
            }
            list.refresh();
            if (list.ondelete) {
                list.ondelete(attributeId);
            }
        });
    }
});
