// The new-role dialog: show(onCreated) opens it; Create sends the name and rights to the server.
SideWinder.define('SideWinder.CreateRoleDialog', SideWinder.Callbackable, {
    initialize: function (dialog, nameId, uploadId, scheduleId, tagsId) {
        this._dialog = dialog;
        this._ids = { name: nameId, upload: uploadId, schedule: scheduleId, tags: tagsId };
    },
    show: function (onCreated) {
        this._done = onCreated;
        document.getElementById(this._ids.name).value = '';
        this._dialog.show();
    },
    _onCreateButtonClick: function () {
        var self = this;
        var checked = function (id) { return document.getElementById(id).checked; };
        this.invoke('Create', {
            name: document.getElementById(this._ids.name).value,
            allowUpload: checked(this._ids.upload),
            allowSchedule: checked(this._ids.schedule),
            allowAssignSystemTags: checked(this._ids.tags)
        }, function () {
            self._dialog.close();
            if (self._done) { self._done(); }
        }, function (error) {
            self._dialog.setStatus(error, SideWinder.StatusListenerState.Error);
        });
    }
});
