// Picks a field (attribute or relation) of the entity a role leads to (to hide it on that role):
// show(roleId) lists the related entity's attributes and relations; picking one keeps it on the
// server (SelectField) under the session key getSessionKey(done) gives.
SideWinder.define('SideWinder.FieldSelector', SideWinder.Callbackable, {
    initialize: function (attributeList, roleList, sessionKey) {
        var selector = this;
        this._attributeList = attributeList;
        this._roleList = roleList;
        this._sessionKey = sessionKey;
        attributeList.onselect = function (id) { selector.invoke('SelectField', { fieldId: id }); };
        roleList.onselect = function (id) { selector.invoke('SelectField', { fieldId: id }); };
    },
    getSessionKey: function (done) {
        if (done) {
            done(this._sessionKey);
        }
        return this._sessionKey;
    },
    show: function (roleId) {
        var selector = this;
        this.invoke('ResetField', {});
        this.invoke('ResolveEntity', { roleId: roleId }, function (values) {
            selector._attributeList.show(values.entityId, false);
            selector._roleList.show(values.entityId);
        });
    }
});
