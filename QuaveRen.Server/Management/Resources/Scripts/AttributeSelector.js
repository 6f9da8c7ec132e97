// An attribute of the entity or of an entity reached through its relations, picked in the
// entity tree: show(entityId, done); getSelection() gives the path ids separated by '/'
// (relations, then the attribute); create(name, description, done) adds an attribute that refers
// to the selected one (the server's Create takes "roleId,roleId;attributeId").
SideWinder.define('SideWinder.AttributeSelector', SideWinder.Callbackable, {
    initialize: function (tree) {
        this._tree = tree;
    },
    show: function (entityId, done) {
        this._entityId = entityId;
        this._tree.show(entityId, done);
    },
    getSelection: function () {
        var path = this._tree.getSelection();
        if (!path) {
            return null;
        }
        // The path starts with the entity ("<BaseEntity>" or its id); then come the roles.
        return path.split('/').slice(1).join('/');
    },
    getSelectionName: function () { return this._tree.getSelectionName(); },
    create: function (name, description, done, fail) {
        var ids = (this.getSelection() || '').split('/');
        var attributeId = ids.pop();
        this.invoke('Create', { entityId: this._entityId, bindings: ids.join(',') + ';' + attributeId, name: name, description: description || '' }, done, fail);
    }
});
