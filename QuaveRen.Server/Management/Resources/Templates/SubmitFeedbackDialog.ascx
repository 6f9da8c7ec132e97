<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-SubmitFeedbackDialog">
    <div class="sw-field"><label>%SubmitFeedbackDialog_Feedback%</label><br /><textarea class="sw-feedback" rows="10" cols="60"></textarea></div>
    <div class="sw-field"><label>%SubmitFeedbackDialog_Email%</label> <input type="text" class="sw-feedback-email" /></div>
</div>
