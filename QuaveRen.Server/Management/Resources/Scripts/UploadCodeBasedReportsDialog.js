// The reports of an uploaded assembly: show(onUploaded) lists the report classes the server found
// in it; OK stores the assembly with the checked classes as reports and runs onUploaded, Cancel
// forgets the assembly.
SideWinder.define('SideWinder.UploadCodeBasedReportsDialog', SideWinder.Callbackable, {
    initialize: function (dialog, editor) {
        this._dialog = dialog;
        this._editor = editor;
        var self = this;
        $(function () {
            $(dialog.get_element()).on('dialogclose', function () {
                if (!self._uploaded) { self.invoke('Cancel', {}); }
            });
        });
    },
    show: function (onUploaded) {
        this._done = onUploaded;
        this._uploaded = false;
        this._dialog.setStatus('', SideWinder.StatusListenerState.None);
        this._dialog.show();
        this._editor.show('reports');
    },
    _onOkButtonClick: function () {
        var self = this;
        var classes = $.map($(this._editor.get_element()).find('tr[rowOrdinal] td[name=ClassName] input[type=checkbox]:checked'), function (box) {
            return $('<div/>').html(box.value).text();
        });
        this.invoke('UploadSelectedReports', { reportsClassNames: classes }, function (values) {
            if (values.success) {
                self._uploaded = true;
                self._dialog.close();
                if (self._done) { self._done(); }
            } else {
                self._dialog.setStatus(values.errorMessage || 'Select the reports to upload.', SideWinder.StatusListenerState.Error);
            }
        });
    }
});
