// A tree of an entity's relations (roles) and attributes, read from the server a level at a
// time (getItems): show(entityId) draws the first level; clicking a role opens it, clicking an
// attribute selects it: getSelection() gives its path (entity or role ids and the attribute id,
// separated by '/') and onselect(path, name) is called.
SideWinder.define('SideWinder.EntityTree', SideWinder.Callbackable, {
    initialize: function (command, clientId) {
        this._command = command;
    },
    show: function (entityId, done) {
        var tree = this;
        this._entityId = entityId;
        this._selection = null;
        var root = $(this.get_element()).empty().append('<ul class="sw-entity-tree"></ul>').children('ul');
        this._load(root, '', function () {
            if (done) {
                done.call(tree);
            }
        });
    },
    getSelection: function () { return this._selection; },
    getSelectionName: function () { return this._selectionName; },
    _load: function (list, path, done) {
        var tree = this;
        this.invoke('getItems', { path: path, entityId: this._entityId }, function (values) {
            tree._render(list, JSON.parse(values.jsonData || '[]'));
            if (done) {
                done();
            }
        });
    },
    _render: function (list, elements) {
        var tree = this;
        $.each(elements, function (i, element) {
            // The server's elements: data (text), state, attr {rel, id, path, attributeName,
            // class} and children (variations of an attribute).
            var attribute = element.attr || {};
            var isRole = attribute.rel === 'role-single';
            var item = $('<li/>').addClass(attribute['class'] || '').addClass(isRole ? 'sw-role' : 'sw-attribute')
                .attr('path', attribute.path).attr('nodeType', attribute.rel);
            var label = $('<span class="sw-node"/>').text((isRole ? '\u25b8 ' : '') + (element.data || attribute.attributeName)).appendTo(item);
            var children = $('<ul/>').hide().appendTo(item);
            if (element.children) {
                tree._render(children, element.children);
                label.before($('<span class="sw-glyph"/>').text('+ ').click(function () { children.toggle(); }));
            }
            label.click(function () {
                if (isRole) {
                    if (!item.attr('loaded')) {
                        item.attr('loaded', 'true');
                        tree._load(children, attribute.path, function () { children.show(); });
                    } else {
                        children.toggle();
                    }
                    return;
                }
                $(tree.get_element()).find('.sw-selected').removeClass('sw-selected');
                label.addClass('sw-selected');
                tree._selection = attribute.path;
                tree._selectionName = element.data || attribute.attributeName;
                if (tree.onselect) {
                    tree.onselect(attribute.path, tree._selectionName);
                }
            });
            list.append(item);
        });
    }
});
