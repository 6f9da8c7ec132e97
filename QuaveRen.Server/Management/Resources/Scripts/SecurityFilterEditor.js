// The security filter of an entity: show(entityId, done) loads it (Show) into the dialog; the
// attribute to compare is picked in an attribute selector dialog (or an existing filter in the
// other one); Apply sends it (Apply), Remove asks how (the confirmation dialog) and removes it.
SideWinder.define('SideWinder.SecurityFilterEditor', SideWinder.Callbackable, {
    initialize: function (dialog, attributeSelector, attributeSelectorDialog, filterSelector, filterSelectorDialog, removeConfirmationDialog) {
        var editor = this;
        this._dialog = dialog;
        // The dialog's two buttons would post the page back after their call: only the call runs.
        $(function () {
            $(dialog.get_element()).find('input[type=submit], input[type=button]').each(function () {
                var call = /onSelect(Attribute|SecurityFilter)Click/.exec(this.getAttribute('onclick') || '');
                if (call) {
                    this.onclick = function () { editor[call[0]](); return false; };
                }
            });
        });
        this._attributeSelector = attributeSelector;
        this._attributeSelectorDialog = attributeSelectorDialog;
        this._filterSelector = filterSelector;
        this._filterSelectorDialog = filterSelectorDialog;
        this._removeConfirmationDialog = removeConfirmationDialog;
    },
    _find: function (cid) {
        return $(this._dialog.get_element()).find('[cid=' + cid + ']');
    },
    show: function (entityId, done) {
        var editor = this;
        this._entityId = entityId;
        this._done = done;
        this.notify('', SideWinder.StatusListenerState.None);
        this.invoke('Show', { entityId: entityId }, function (values) {
            editor._find('filterName').val(values.filterName);
            editor._attributeId = values.attributeId;
            editor._find('attributeName').val(values.attributeName);
            editor._existingAttributeId = values.existingAttributeId;
            editor._find('existingAttributeName').val(values.existingAttributeName);
            editor._find('functionName').val(values.functionName);
            editor._find('userContextKey').val(values.userContextKey);
            editor._find('refCounterMessage').text(values.refCounterMessage || '');
            editor._find('refCounter').toggle(!!values.refCounterMessage);
            $('#_removeFilterButton').prop('disabled', values.isNewFilter === true);
            editor._dialog.show();
        });
    },
    onSelectAttributeClick: function () {
        var editor = this;
        this._selecting = 'attribute';
        this._attributeSelector.show(this._entityId, function () { editor._attributeSelectorDialog.show(); });
        return false;
    },
    onSelectSecurityFilterClick: function () {
        var editor = this;
        this._selecting = 'filter';
        this._filterSelector.show(this._entityId, function () { editor._filterSelectorDialog.show(); });
        return false;
    },
    // OK of either selector dialog.
    onAttributeSelected: function () {
        var selector = this._selecting === 'filter' ? this._filterSelector : this._attributeSelector;
        var path = selector.getSelection();
        if (!path) {
            return;
        }
        if (this._selecting === 'filter') {
            this._existingAttributeId = path;
            this._find('existingAttributeName').val(selector.getSelectionName());
            this._filterSelectorDialog.close();
        } else {
            this._attributeId = path;
            this._existingAttributeId = '';
            this._find('existingAttributeName').val('');
            this._find('attributeName').val(selector.getSelectionName());
            this._attributeSelectorDialog.close();
        }
    },
    onApplyButtonClick: function () {
        var editor = this;
        this.invoke('Apply', {
            entityId: this._entityId,
            filterName: this._find('filterName').val(),
            attributeId: this._existingAttributeId || this._attributeId || '',
            functionName: this._find('functionName').val(),
            userContextKey: this._find('userContextKey').val() || ''
        }, function () {
            editor._dialog.close();
            if (editor._done) {
                editor._done();
            }
        });
    },
    onRemoveButtonClick: function () {
        var editor = this;
        this._removeConfirmationDialog.show(this._entityId, function (removeOption) {
            editor.invoke('Remove', { entityId: editor._entityId, removeOption: removeOption }, function () {
                editor._dialog.close();
                if (editor._done) {
                    editor._done();
                }
            });
        });
    },
    // OK of the remove confirmation dialog.
    onRemoveConfirmed: function () {
        this._removeConfirmationDialog.confirm();
    },
    // Removes the filter of the entity without opening the editor (the property's remove link).
    remove: function (entityId, done) {
        this._entityId = entityId;
        this._done = done;
        this.onRemoveButtonClick();
    }
});
