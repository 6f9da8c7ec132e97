// The feedback dialog: the page's feedback link opens it (window.feedbackDialog, the dialog the
// server names); Send mails the text to the administrators and files it with the vendor's bug
// tracker (the Send command), then closes.
SideWinder.define('SideWinder.SubmitFeedbackDialog', SideWinder.Callbackable, {
    initialize: function (dialog, dialogClientId) {
        this._dialog = dialog;
        this._dialogClientId = dialogClientId;
    },
    _find: function (selector) {
        return $('#' + this._dialogClientId).find(selector);
    },
    onOkButtonClick: function () {
        var self = this;
        var feedback = $.trim(this._find('.sw-feedback').val());
        if (!feedback) {
            this.notify('Write your feedback first.', SideWinder.StatusListenerState.Error);
            return;
        }
        this.invoke('Send', { feedback: feedback, email: $.trim(this._find('.sw-feedback-email').val()) }, function () {
            self._find('textarea, input').val('');
            self._dialog.close();
            self.notify('', SideWinder.StatusListenerState.None);
        });
    }
});
// The page's feedback link opens the dialog the server names here.
function setFeedbackDialogInstance(instance) {
    window.feedbackDialog = instance;
}
