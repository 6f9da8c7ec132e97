<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-SubmitFeedbackDialog"></div>
