// The categories (tags) as a tree, read from the store (the template's data-url: the site's
// docs/tags); only system categories are shown. initialize(addEditDialog, removeDialog, viewMode) is written by the server. In view mode each
// category has a check box (setChecked/getChecked, used by the assignment dialog); otherwise
// categories are added, renamed (and moved) and deleted through the AddTag, UpdateTag and
// DeleteTag commands, and the page is loaded again to show the result.
SideWinder.define('SideWinder.TagTree', SideWinder.Callbackable, {
    constructed: function (options, callback) {
        this._callback = callback;
        SideWinder.TagTree.instances.push(this);
    },
    initialize: function (addEditDialog, removeDialog, viewMode) {
        var self = this;
        this._addEditDialog = addEditDialog;
        this._removeDialog = removeDialog;
        this._viewMode = viewMode;
        this._loaded = $.Deferred();
        $(function () { self._load(); });
    },
    _load: function () {
        var self = this;
        var holder = $(this.get_element()).find('.sw-TagTree').first();
        $.getJSON(holder.attr('data-url'), function (docs) {
            self._show(holder, $.map($.grep(docs, function (doc) { return doc.Value.IsSystem && !doc.Value.IsFavorites; }), function (doc) {
                return { Id: doc.Id, Name: doc.Value.Name, ChildTags: doc.Value.ChildTags || [] };
            }));
            self._loaded.resolve();
        });
    },
    _show: function (holder, tags) {
        this._tags = {};
        var children = {};
        for (var i = 0; i < tags.length; i++) {
            this._tags[tags[i].Id] = tags[i];
            for (var j = 0; j < tags[i].ChildTags.length; j++) {
                children[tags[i].ChildTags[j]] = tags[i].Id;
            }
        }
        this._parents = children;
        this._roots = $.grep(tags, function (tag) { return !children.hasOwnProperty(tag.Id); });
        holder.empty();
        if (!this._viewMode) {
            holder.append(this._link('Add category', 'sw-tag-add-root', function () { this.add(''); }));
        }
        holder.append(this._list(this._roots));
    },
    _link: function (text, css, action) {
        var self = this;
        return $('<a href="#"/>').addClass(css).text(text).on('click', function (e) {
            e.preventDefault();
            action.call(self);
        });
    },
    _list: function (tags) {
        var self = this;
        var list = $('<ul class="sw-tag-list"/>');
        $.each(tags.slice().sort(function (a, b) { return a.Name.localeCompare(b.Name); }), function (_, tag) {
            var item = $('<li/>').attr('data-id', tag.Id);
            if (self._viewMode) {
                item.append($('<label/>').append($('<input type="checkbox"/>').val(tag.Id)).append(' ').append($('<span class="sw-tag-name"/>').text(tag.Name)));
            } else {
                item.append($('<span class="sw-tag-name"/>').text(tag.Name)).append(' ')
                    .append(self._link('Add', 'sw-tag-add', function () { this.add(tag.Id); })).append(' ')
                    .append(self._link('Rename', 'sw-tag-rename', function () { this.rename(tag.Id); })).append(' ')
                    .append(self._link('Delete', 'sw-tag-delete', function () { this.remove(tag.Id); }));
            }
            var children = $.map(tag.ChildTags, function (id) { return self._tags[id]; });
            if (children.length) {
                item.append(self._list(children));
            }
            list.append(item);
        });
        return list;
    },
    // The categories as "parent / child" paths, for the location list of the dialog.
    paths: function (exceptId) {
        var self = this;
        var result = [];
        var walk = function (tags, prefix) {
            $.each(tags, function (_, tag) {
                if (tag.Id === exceptId) { return; }
                result.push({ id: tag.Id, path: prefix + tag.Name });
                walk($.map(tag.ChildTags, function (id) { return self._tags[id]; }), prefix + tag.Name + ' / ');
            });
        };
        walk(this._roots, '');
        return result;
    },
    _reload: function () {
        window.location.href = window.location.href.split('#')[0];
    },
    _fail: function (error) {
        this._addEditDialog.setStatus(error, SideWinder.StatusListenerState.Error);
    },
    add: function (parentId) {
        var self = this;
        this._addEditDialog.show('', parentId, this.paths(null), function (name, newParentId) {
            self.invoke('AddTag', { parentId: newParentId, name: name }, self._reload, self._fail);
        });
    },
    rename: function (tagId) {
        var self = this;
        var oldParentId = this._parents[tagId] || '';
        this._addEditDialog.show(this._tags[tagId].Name, oldParentId, this.paths(tagId), function (name, newParentId) {
            self.invoke('UpdateTag', { tagId: tagId, newName: name, oldParentId: oldParentId, newParentId: newParentId }, self._reload, self._fail);
        });
    },
    remove: function (tagId) {
        var self = this;
        this._removeDialog.show('Delete', 'category', this._tags[tagId].Name, function () {
            self.invoke('DeleteTag', { tagId: tagId, parentId: self._parents[tagId] || '' }, self._reload);
        });
    },
    // Runs the function once the categories are shown.
    ready: function (fn) {
        this._loaded.done(fn);
    },
    setChecked: function (ids) {
        $(this.get_element()).find('input[type=checkbox]').each(function () {
            this.checked = $.inArray(this.value, ids) >= 0;
        });
    },
    getChecked: function () {
        return $.map($(this.get_element()).find('input[type=checkbox]:checked'), function (box) { return box.value; });
    }
});
SideWinder.TagTree.instances = [];

// The dialog that asks for a category's name and location (its parent category).
SideWinder.define('SideWinder.AddEditCategoryDialog', null, {
    initialize: function (dialog) {
        this._dialog = dialog;
    },
    _field: function (id) {
        return $(this._dialog.get_element()).find('[id$=' + id + ']');
    },
    show: function (name, parentId, paths, onApply) {
        this._onApply = onApply;
        this._field('categoryNameTextbox').val(name);
        var list = this._field('categoriesList').empty();
        list.append($('<option/>').val('').text('(top level)'));
        $.each(paths, function (_, item) { list.append($('<option/>').val(item.id).text(item.path)); });
        list.val(parentId || '');
        this._dialog.setStatus('', SideWinder.StatusListenerState.None);
        this._dialog.show();
    },
    setStatus: function (message, state) {
        this._dialog.setStatus(message, state);
    },
    _onAddEditApplyButtonClick: function () {
        if (window.Page_ClientValidate && !window.Page_ClientValidate('categoryEditor')) {
            return;
        }
        var name = $.trim(this._field('categoryNameTextbox').val());
        if (!name) {
            this._field('nameValidator').show();
            return;
        }
        this._onApply(name, this._field('categoriesList').val());
    }
});
