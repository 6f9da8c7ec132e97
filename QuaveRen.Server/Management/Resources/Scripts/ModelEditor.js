// The model editor: loads the model (the user's draft when they want it), lists its entities,
// shows the attributes, relations (roles) and properties of the selected entity and item, opens
// the editors of entities, attributes, relations, security filters, attribute references, hidden
// fields and the connection string, and saves the draft (also every autosave period), validates
// and deploys through the toolbar. Every change is kept in the server's session model.
SideWinder.define('SideWinder.ModelEditor', SideWinder.Callbackable, {
    initialize: function (editedBy, hasDraft, autosaveTimeout, toolbar, entityList, attributeList, roleList,
        propertyEditor, attrRefCollEditor, attrRefCollEditorDialog, attrRefEditor, attrRefEditorDialog,
        attributeWizard, roleEditor, entityEditor, attributeEditor, connectionBuilder, hiddenFieldsEditor,
        hiddenFieldsEditorDialog, fieldSelector, fieldSelectorDialog, messagePanel, useDraftDialog,
        securityFilterEditor) {
        var editor = this;
        this._editedBy = editedBy;
        this._hasDraft = hasDraft === true || hasDraft === 'true';
        this._autosaveTimeout = Number(autosaveTimeout) || 0;
        this._toolbar = toolbar;
        this._entityList = entityList;
        this._attributeList = attributeList;
        this._roleList = roleList;
        this._propertyEditor = propertyEditor;
        this._attrRefCollEditor = attrRefCollEditor;
        this._attrRefCollEditorDialog = attrRefCollEditorDialog;
        this._attrRefEditor = attrRefEditor;
        this._attrRefEditorDialog = attrRefEditorDialog;
        this._attributeWizard = attributeWizard;
        this._roleEditor = roleEditor;
        this._entityEditor = entityEditor;
        this._attributeEditor = attributeEditor;
        this._connectionBuilder = connectionBuilder;
        this._hiddenFieldsEditor = hiddenFieldsEditor;
        this._hiddenFieldsEditorDialog = hiddenFieldsEditorDialog;
        this._fieldSelector = fieldSelector;
        this._fieldSelectorDialog = fieldSelectorDialog;
        this._messagePanel = messagePanel;
        this._useDraftDialog = useDraftDialog;
        this._securityFilterEditor = securityFilterEditor;
        $(function () { editor._start(); });
    },
    EntityId: function () { return this._entityId; },
    SelectedItemId: function () { return this._selectedId; },
    _start: function () {
        var editor = this;
        this._entityList.onselect = function (key) { editor._entitySelected(key); };
        this._attributeList.onselect = function (id) { editor._itemSelected('attribute', id); };
        this._attributeList.ondelete = function () { editor._changed(); };
        this._roleList.onselect = function (key) { editor._itemSelected('role', key); };
        this._propertyEditor.onupdate = function () { editor._changed(true); };
        if (this._hasDraft) {
            var chosen = false;
            $(this._useDraftDialog.get_element()).one('dialogclose', function () {
                if (!chosen) {
                    editor._load(false);
                }
            });
            this._useDraftClick = function () {
                chosen = true;
                editor._useDraftDialog.close();
                editor._load(true);
            };
            this._useDraftDialog.show();
        } else {
            this._load(false);
        }
    },
    _useDraftClick: function () {
        this._useDraftDialog.close();
        this._load(true);
    },
    _load: function (useDraft) {
        var editor = this;
        this.invoke('Load', { useDraft: useDraft ? 'true' : 'false' }, function () {
            editor._entityList.show('entities', null, function () { editor._refreshToolbar(); });
            editor._propertyEditor.show('model');
            if (editor._autosaveTimeout > 0) {
                window.setInterval(function () { editor._save(true); }, editor._autosaveTimeout * 1000);
            }
        });
    },
    _panel: function (cid) {
        return $(this.get_element()).find('[cid=' + cid + ']').closest('.sw-element-panel');
    },
    _links: function (item) {
        return $(this.get_element()).find('.sw-add-link[item=' + item + ']');
    },
    _refreshToolbar: function () {
        this._toolbar.refresh('all');
    },
    // After a change of the session model: the lists and properties are read again.
    _changed: function (propertiesOnly) {
        var editor = this;
        this._refreshToolbar();
        if (propertiesOnly) {
            this._entityList.refresh();
            if (this._entityId) {
                this._attributeList.refresh();
                this._roleList.refresh();
            }
            return;
        }
        this._entityList.refresh(function () {
            if (editor._entityId && editor._entityList.getSelectionKey() === editor._entityId) {
                editor._attributeList.refresh();
                editor._roleList.refresh();
                editor._propertyEditor.refresh();
            } else {
                editor._entityId = null;
                editor._selectedId = null;
                editor._attributeList.clear();
                $(editor._roleList.get_element()).find('[cid=collectionArea]').empty();
                editor._propertyEditor.show('model');
                editor._showLinks();
            }
        });
    },
    _showLinks: function () {
        var hasEntity = !!this._entityId;
        this._links('entity').filter('[action=edit]').toggle(hasEntity);
        this._links('attribute').filter('[action=add]').toggle(hasEntity);
        this._links('role').filter('[action=add]').toggle(hasEntity);
        this._links('attribute').filter('[action=edit],[action=regenerate]').toggle(hasEntity && this._selectedType === 'attribute');
        this._links('role').filter('[action=edit]').toggle(hasEntity && this._selectedType === 'role');
    },
    _entitySelected: function (entityId) {
        this._entityId = entityId;
        this._selectedId = entityId;
        this._selectedType = 'entity';
        this._attributeList.show(entityId, true);
        this._roleList.show(entityId);
        this._propertyEditor.show(entityId);
        this._showLinks();
    },
    _itemSelected: function (type, id) {
        this._selectedType = type;
        this._selectedId = id;
        this._propertyEditor.show(id);
        this._showLinks();
    },
    _selectItem: function (type, id) {
        if (type === 'entity') {
            var editor = this;
            this._entityList.show('entities', id, function () { editor._entitySelected(id); });
        }
        return false;
    },
    _addItem: function (type) {
        var editor = this;
        var done = function () { editor._changed(); };
        if (type === 'entity') {
            this._entityEditor.show(null, done);
        } else if (type === 'attribute') {
            this._attributeWizard.show(this._entityId, null, done);
        } else if (type === 'role') {
            this._roleEditor.show(this._entityId, null, done);
        }
    },
    _editItem: function (type, id) {
        var editor = this;
        var done = function () { editor._changed(); };
        if (type === 'entity') {
            this._entityEditor.show(id, done);
        } else if (type === 'attribute') {
            this._attributeEditor.show(this._entityId, id, done);
        } else if (type === 'role') {
            this._roleEditor.show(this._entityId, id, done);
        }
    },
    _regenerate: function (itemType, actionType) {
        var editor = this;
        this.invoke('Regenerate', { itemType: itemType, itemId: this._selectedId || '', actionType: actionType }, function () {
            editor._changed();
        });
    },
    _messages: function (serialized) {
        this._messagePanel.Messages(serialized || '[]');
    },
    _save: function (autosave) {
        var editor = this;
        this.invoke('Save', { autosaveMode: autosave ? 'true' : 'false' }, function (values) {
            if (values.validateMessages) {
                editor._messages(values.validateMessages);
            } else if (!autosave) {
                editor.notify('The draft is saved.', SideWinder.StatusListenerState.Notification);
            }
            editor._refreshToolbar();
        });
    },
    _saveDraft: function () { this._save(false); },
    _result: function (values, done) {
        this._messages(values.validateMessages);
        var state = values.validateResult === 'error' ? SideWinder.StatusListenerState.Error
            : values.validateResult === 'warning' ? SideWinder.StatusListenerState.Warning : SideWinder.StatusListenerState.Notification;
        if (values.validateResultNote) {
            this._messagePanel.add(values.validateResultNote, state === SideWinder.StatusListenerState.Error ? 3 : state === SideWinder.StatusListenerState.Warning ? 2 : 1);
        }
        if (done) {
            done();
        }
    },
    _validateModel: function () {
        var editor = this;
        this.invoke('Validate', {}, function (values) { editor._result(values); });
    },
    _deployModel: function () {
        var editor = this;
        var comment = window.prompt('Comment of the new version:', '');
        if (comment === null) {
            return;
        }
        this.invoke('Deploy', { comment: comment }, function (values) {
            editor._result(values, function () { editor._refreshToolbar(); });
        });
    },
    _showProperties: function () {
        this._selectedId = null;
        this._selectedType = 'model';
        this._propertyEditor.show('model');
        this._showLinks();
    },
    // The connection string's builder: the chosen string goes into the property's box, whose
    // change sends it to the server.
    _showBuilder: function (input) {
        var box = $(input).first();
        this._connectionBuilder.show(box.val(), function (connection) {
            box.val(connection).trigger('change');
        });
        return false;
    },
    _editAttrRefCol: function (key) {
        var editor = this;
        this._attrRefCollKey = key;
        this._attrRefCollEditor.show(key, null, function () {
            editor._attrRefCollEditorDialog.show();
            $(editor._attrRefCollEditorDialog.get_element()).one('dialogclose', function () { editor._changed(true); editor._propertyEditor.refresh(); });
        });
        return false;
    },
    _showAttrRefEditor: function () {
        this._attrRefEditor.show(this._attrRefCollKey.split('@')[1]);
        this._attrRefEditorDialog.show();
    },
    _addAttrRef: function () {
        var editor = this;
        this._attrRefCollEditor.insert(this._attrRefEditor.getSessionKey(), function () {
            editor._attrRefEditorDialog.close();
        });
    },
    _closeAttrRefEditor: function () {
        this._attrRefEditorDialog.close();
    },
    _editHiddenFieldCol: function (key) {
        var editor = this;
        this._hiddenFieldsKey = key;
        this._hiddenFieldsEditor.show(key, null, function () {
            editor._hiddenFieldsEditorDialog.show();
            $(editor._hiddenFieldsEditorDialog.get_element()).one('dialogclose', function () { editor._changed(true); editor._propertyEditor.refresh(); });
        });
        return false;
    },
    _showFieldRefEditor: function () {
        this._fieldSelector.show(this._hiddenFieldsKey);
        this._fieldSelectorDialog.show();
    },
    _addHiddenField: function () {
        var editor = this;
        this._fieldSelector.getSessionKey(function (sessionKey) {
            editor._hiddenFieldsEditor.insert(sessionKey, function () {
                editor._fieldSelectorDialog.close();
            });
        });
    },
    _closeFieldSelector: function () {
        this._fieldSelectorDialog.close();
    },
    _editSecurityFilter: function (entityId) {
        var editor = this;
        this._securityFilterEditor.show(entityId, function () { editor._changed(true); editor._propertyEditor.refresh(); });
        return false;
    },
    _removeSecurityFilter: function (entityId) {
        var editor = this;
        this._securityFilterEditor.remove(entityId, function () { editor._changed(true); editor._propertyEditor.refresh(); });
        return false;
    }
});
