/*
 * Renders a message panel whose messages go to the client as JSON rather than as markup.
 * RenderContents writes a fixed HTML skeleton: an overview bar with error, warning and message
 * counters that start at "0", followed by an empty message list. RenderScript passes the Messages
 * property to ClientPropertiesSerializer with a converter that turns the array into JSON through
 * SerializeMessages. SerializeMessages is public and static, so other code can produce the same
 * JSON for a set of messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.UI;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// DataContract and DataMember attributes make the JSON serializer write only Text and
    /// MessageType.
    /// </summary>
    [DataContract]
    internal struct Message
    {
        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public MessageType MessageType { get; set; }
    }

    [ToolboxData("<{0}:MessagePanel runat=server></{0}:MessagePanel>")]
    internal sealed class MessagePanel : ClientControl
    {
        #region Private Constants

        private static class CustomId
        {
            public const string Panel = "panel";

            public const string OverviewBar = "overviewBar";

            public const string Content = "content";

            public const string MessageList = "messages";

            public const string FilterMessage = "messageFilter";

            public const string FilterWarning = "warningFilter";

            public const string FilterError = "errorFilter";
        }

        private static class Css
        {
            public const string Panel = "sw-message-panel";

            public const string OverviewBar = "sw-message-panel-overview-bar";

            public const string Filter = "sw-filter";

            public const string Content = "sw-message-panel-content";

            public const string MessageList = "sw-message-panel-message-list";

            public const string Message = "sw-message";

            public const string Warning = "sw-warning";

            public const string Error = "sw-error";

            public const string Icon = "sw-icon";
        }

        #endregion

        [ClientProperty("Messages")]
        public Message[] Messages { get; set; }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.MessagePanel.js"; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void RenderScript()
        {
            base.RenderScript();

            // The converter is keyed on the exact type Message[]; the as-cast passes null if the
            // value is not such an array.
            var conversionMap = new Dictionary<Type, Func<object, string>>()
                                    {{typeof(Message[]), x => SerializeMessages(x as Message[])}};

            ClientPropertiesSerializer.Serialize(Page.ClientScript, this, conversionMap);
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            var txt = new StringBuilder();

            txt.AppendFormat("<div cid='{0}' class='{1}'>", CustomId.Panel, Css.Panel);

            txt.AppendFormat("<div cid='{0}' class='{1}'>", CustomId.OverviewBar, Css.OverviewBar);
            // Each counter block puts its cid on the count span and takes its label from
            // resources; the blocks appear as errors, warnings, messages.
            txt.AppendFormat(
                "<div class='{1}'><div class='{2}'>" +
                "<span class='{3}'></span><span cid='{0}'>0 {4}</span></div>" +
                "</div>",
                CustomId.FilterError, Css.Filter, Css.Error, Css.Icon, SR.Js_MessagePanel_LabelErrors);

            txt.AppendFormat(
                "<div class='{1}'><div class='{2}'>" +
                "<span class='{3}'></span><span cid='{0}'>0 {4}</span></div>" +
                "</div>",
                CustomId.FilterWarning, Css.Filter, Css.Warning, Css.Icon, SR.Js_MessagePanel_LabelWarnings);

            txt.AppendFormat(
                "<div class='{1}'><div class='{2}'>" +
                "<span class='{3}'></span><span cid='{0}'>0 {4}</span></div>" +
                "</div>",
                CustomId.FilterMessage, Css.Filter, Css.Message, Css.Icon, SR.Js_MessagePanel_LabelMessages);

            txt.Append("</div>");

            txt.AppendFormat("<div cid='{0}' class='{1}'>", CustomId.Content, Css.Content);
            // The message list starts empty, because messages are delivered only through the
            // serialized client property.
            txt.AppendFormat("<div cid='{0}' class='{1}'></div>", CustomId.MessageList, Css.MessageList);
            txt.Append("</div>");

            txt.Append("</div>");

            output.Write(txt.ToString());
        }

        /// <summary>
        /// The params array lets a caller pass single messages; the JSON array is returned as a
        /// UTF-8 decoded string.
        /// </summary>
        public static string SerializeMessages(params Message[] messages)
        {
            var ser = new DataContractJsonSerializer(typeof(Message[]));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, messages);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
