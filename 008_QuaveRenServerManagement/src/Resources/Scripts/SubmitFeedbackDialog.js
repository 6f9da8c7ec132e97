// SideWinder.SubmitFeedbackDialog: a dialog host (see Core.js); its own screen logic is not written yet.
SideWinder.define('SideWinder.SubmitFeedbackDialog', SideWinder.DialogHost, {});
// The page's feedback link opens the dialog the server names here.
function setFeedbackDialogInstance(instance) {
    window.feedbackDialog = instance;
}
