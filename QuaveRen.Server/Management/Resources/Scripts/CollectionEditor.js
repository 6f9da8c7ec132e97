// The collection editor: a table the server renders for a collection key. init(selectionKeyId)
// is written by the server; show(key, selectionKey, done) asks for the table, setState(row, field,
// value) is called by the editable cells, update(done, fail) sends the edited rows back. Rows can
// be filtered (header boxes), selected, removed and reordered where the server allows it.
SideWinder.define('SideWinder.CollectionEditor', SideWinder.Callbackable, {
    init: function (selectionKeyId) {
        this._selectionKeyId = selectionKeyId;
        this._state = null;
    },
    _area: function () {
        return $(this.get_element()).find('[cid=collectionArea]');
    },
    _send: function (command, args, done, fail) {
        var self = this;
        args = args || {};
        args.collectionKey = this._key;
        this.invoke(command, args, function (values) {
            self._render(values);
            if (done) { done.call(self, values); }
        }, function (error) {
            if (fail) { fail.call(self, error); } else { self.notify(error, SideWinder.StatusListenerState.Error); }
        });
    },
    show: function (key, selectionKey, done, fail) {
        this._key = key;
        this._area().html('');
        this._state = null;
        this._send('show', selectionKey != null ? { selectionKey: selectionKey } : {}, done, fail);
    },
    refresh: function (done) {
        this._send('show', { selectionKey: this.getSelectionKey() }, done);
    },
    getKey: function () {
        return this._key;
    },
    getSelectionKey: function () {
        var field = document.getElementById(this._selectionKeyId);
        return field ? field.value : '';
    },
    // The rows as the server sent them, with the edits of the cells.
    getState: function () {
        return this._state;
    },
    setState: function (rowOrdinal, fieldOrdinal, value) {
        if (this._state && this._state[rowOrdinal] && this._state[rowOrdinal][fieldOrdinal]) {
            this._state[rowOrdinal][fieldOrdinal].Value = value;
        }
    },
    update: function (done, fail) {
        this._send('update', { state: this._state || [] }, done, fail);
    },
    remove: function (index, done) {
        this._send('remove', { index: index }, done);
    },
    insert: function (sessionKey, done) {
        this._send('insert', { sessionKey: sessionKey }, done);
    },
    select: function (selectionKey, done) {
        var self = this;
        this._send('select', { selectionKey: selectionKey }, function (values) {
            if (self.onselect) { self.onselect(self.getSelectionKey()); }
            if (done) { done.call(self, values); }
        });
    },
    _render: function (values) {
        var self = this;
        this._state = values.state ? JSON.parse(values.state) : null;
        var area = this._area();
        area.html(values.data || '');
        var table = area.find('table');
        var field = document.getElementById(this._selectionKeyId);
        var selected = table.find('tr[selected=true]');
        if (field) {
            field.value = selected.length ? $('<div/>').html(selected.attr('selectionKey')).text() : '';
        }
        // Filters: a row stays visible while each filtered cell holds the text of its box.
        table.find('tr[header=true] td[filter=on] input').on('keyup change', function () {
            self._filter(table);
        });
        // "Select all" boxes of a column click every enabled box of that column.
        table.find('tr[header=true] td[name] input[type=checkbox]').on('click', function () {
            var checked = this.checked;
            var name = $(this).closest('td').attr('name');
            table.find('tr[rowOrdinal]:visible td[name="' + name + '"] input[type=checkbox]:enabled').each(function () {
                if (this.checked !== checked) { this.click(); }
            });
        });
        if (table.attr('supportSelection') === 'true') {
            table.find('tr.selectable').on('click', function (e) {
                if ($(e.target).is('input, select, a')) { return; }
                // The key goes back attribute-encoded, as the server decodes it.
                self.select($(this).attr('selectionKey'));
            });
        }
        table.find('td[removeGlyph=true]').on('click', function () {
            self.remove($(this).closest('tr').attr('rowOrdinal'));
        }).attr('title', 'Remove').text('\u2716');
        if (table.find('td[dragGlyph=true]').length) {
            table.find('td[dragGlyph=true]').text('\u2195');
            var body = table.find('tbody').length ? table.find('tbody') : table;
            body.sortable({
                items: 'tr[rowOrdinal]',
                handle: 'td[dragGlyph=true]',
                update: function () {
                    var order = $.map(body.find('tr[rowOrdinal]'), function (row) {
                        return 'rowOrdinal=' + $(row).attr('rowOrdinal');
                    }).join('&');
                    self._send('reorder', { order: order });
                }
            });
        }
    },
    _filter: function (table) {
        var filters = [];
        table.find('tr[header=true] td[filter=on]').each(function () {
            var text = $(this).find('input').val();
            if (text) { filters.push({ name: $(this).attr('name'), text: text.toLowerCase() }); }
        });
        table.find('tr[rowOrdinal]').each(function () {
            var row = $(this);
            var visible = true;
            for (var i = 0; i < filters.length; i++) {
                var cell = row.find('td[name="' + filters[i].name + '"]');
                var value = (cell.find('input[type=text]').val() || cell.text() || '').toLowerCase();
                if (value.indexOf(filters[i].text) < 0) { visible = false; }
            }
            row.toggle(visible);
        });
    }
});
