// The categories of reports: show(reportIds, categoryIds) (both joined with '$') opens the
// category tree with the categories the reports share checked; Assign gives the reports the
// checked categories.
SideWinder.define('SideWinder.AssignCategoriesDialog', SideWinder.Callbackable, {
    initialize: function (dialog) {
        this._dialog = dialog;
    },
    _tree: function () {
        var element = this._dialog.get_element();
        return $.grep(SideWinder.TagTree.instances, function (tree) {
            return $.contains(element, tree.get_element());
        })[0];
    },
    show: function (reportIds, categoryIds) {
        this._reportIds = reportIds;
        this._initial = categoryIds ? categoryIds.split('$') : [];
        var self = this;
        var tree = this._tree();
        tree.ready(function () {
            tree.setChecked(self._initial);
            self._dialog.setStatus('', SideWinder.StatusListenerState.None);
            self._dialog.show();
        });
    },
    _onAssignButtonClick: function () {
        var self = this;
        this.invoke('Assign', {
            reportIds: this._reportIds,
            initCategoryIds: this._initial,
            resultCategoryIds: this._tree().getChecked()
        }, function () {
            self._dialog.close();
        }, function (error) {
            self._dialog.setStatus(error, SideWinder.StatusListenerState.Error);
        });
    }
});
