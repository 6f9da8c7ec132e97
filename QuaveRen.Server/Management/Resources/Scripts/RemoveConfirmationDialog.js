// Asks how to remove a security filter: show(entityId, confirmed) asks the server whether other
// entities use it (Show); OK calls confirmed("RemoveAll") or confirmed("") (keep the attribute).
SideWinder.define('SideWinder.RemoveConfirmationDialog', SideWinder.Callbackable, {
    initialize: function (dialog) {
        this._dialog = dialog;
    },
    _find: function (id) {
        return $(this._dialog.get_element()).find('[id$="' + id + '"]');
    },
    show: function (entityId, confirmed) {
        var dialog = this;
        this._confirmed = confirmed;
        this.invoke('Show', { entityId: entityId }, function (values) {
            dialog._mode = values.mode;
            dialog._find('_modeWithRefs').toggle(values.mode === 'withRefs');
            dialog._find('_modeNoRefs').toggle(values.mode !== 'withRefs');
            dialog._find('_referencedEntities').text(' ' + (values.referencedEntities || ''));
            dialog._dialog.show();
        });
    },
    // The editor's OK handler calls back here through its onRemoveConfirmed.
    confirm: function () {
        var removeAll = this._mode === 'withRefs'
            ? this._find('_removeAllOption').find('input').addBack('input').is(':checked')
            : !this._find('_leaveAttribute').find('input').addBack('input').is(':checked');
        this._dialog.close();
        if (this._confirmed) {
            this._confirmed(removeAll ? 'RemoveAll' : '');
        }
    }
});
