// Picks an attribute of an entity or of an entity reached through its relations (to add to an
// entity's identifying, detail or aggregate attributes): show(entityId) draws the entities'
// tree (setEntity); clicking an entity lists its attributes, clicking one keeps the reference on
// the server (selectAttribute) under the session key getSessionKey() gives.
SideWinder.define('SideWinder.AttributeRefEditor', SideWinder.Callbackable, {
    initialize: function (attributeList, sessionKey) {
        var editor = this;
        this._attributeList = attributeList;
        this._sessionKey = sessionKey;
        attributeList.onselect = function (attributeId) {
            editor.invoke('selectAttribute', { attributePath: editor._path + '/' + attributeId });
        };
    },
    getSessionKey: function () { return this._sessionKey; },
    show: function (entityId) {
        var editor = this;
        this._attributeList.clear();
        this.invoke('resetAttribute', {});
        this.invoke('setEntity', { entityId: entityId }, function (values) {
            var panel = $(editor.get_element()).find('[cid=treePanel]').html(values.data);
            panel.find('a').attr('href', '#').filter('[entityId]').first().each(function () { editor.selectEntity(this); });
        });
    },
    selectEntity: function (node) {
        var link = $(node);
        this._path = link.attr('valuePath');
        $(this.get_element()).find('[cid=treePanel] .sw-selected').removeClass('sw-selected');
        link.addClass('sw-selected');
        this._attributeList.show(link.attr('entityId'), false, link.attr('aggregatesOnly') === 'true');
        return false;
    }
});
