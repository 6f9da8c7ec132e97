/*
 * A server-side web control that renders a toolbar as a one-row HTML table and answers "refresh"
 * callbacks from its client script. RenderContents builds the whole markup in one StringBuilder,
 * rendering each button through a writer that drops inline style attributes. A refresh callback
 * first raises RefreshRequested so handlers can change ToolbarText, Buttons or Data, then packs
 * the requested parts into a ToolbarData object. The static constructor registers both
 * data-contract payload types as known types with CallbackResult.
 */
namespace QuaveRen.Server.Management.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Web.UI;
    using CallbackContract;

    [ToolboxItem(false)]
    public sealed class Toolbar : CallbackableControl
    {
        /// <summary>
        /// Runs once per type, before any instance is used, so both payload types are registered
        /// before any callback result can carry them.
        /// </summary>
        static Toolbar()
        {
            CallbackResult.RegisterKnownType<ToolbarButtonData>();
            CallbackResult.RegisterKnownType<ToolbarData>();
        }

        public Toolbar()
        {
        }

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.Toolbar.js"; }
        }

        public List<ToolbarButton> Buttons
        {
            get { return _buttons; }
        }
        
        /// <summary>
        /// The list is owned by the control and exposed by reference through Buttons, so callers
        /// add or remove buttons on it directly; rendering and refresh both read this same list.
        /// </summary>
        private readonly List<ToolbarButton> _buttons = new List<ToolbarButton>();

        public string ToolbarText { get; set; }

        public object Data { get; set; }

        public event EventHandler RefreshRequested;

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        /// <summary>
        /// Cells in order: left cap, buttons, title, right cap. All markup is gathered in one
        /// string and written to the output in a single call.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            base.RenderContents(writer);

            var sb = new StringBuilder();
            sb.AppendFormat("<table cellspacing='0' cellpadding='0' class='{0}'><tr>", Css.Toolbar);

            //  Render left part of a toolbar
            sb.AppendFormat("<td class='{0}'></td>", Css.ToolbarLeftPart);

            // Render buttons
            sb.AppendFormat("<td class='{0} {1}'>", Css.Toolbar, Css.Buttons);
            using (var sw = new StringWriter(sb))
            using (var htmlWriter = new HtmlWriter(sw))
            {
                foreach (var button in Buttons)
                {
                    // Every button gets the same cid value; this changes the button's own
                    // Attributes, so the attribute stays set after rendering.
                    button.Attributes["cid"] = "button";
                    button.RenderControl(htmlWriter);
                }
            }
            sb.Append("</td>");

            // Render title
            sb.AppendFormat("<td class='{0} {1}' cid='{2}'>{3}</td>", Css.Toolbar, Css.Title, Command.ArgValue.Title, ToolbarText);

            //  Render right part of a toolbar
            sb.AppendFormat("<td class='{0}'></td>", Css.ToolbarRightPart);

            sb.Append("</tr></table>");
            writer.Write(sb.ToString());
        }

        /// <summary>
        /// Used only for buttons: returning false from OnStyleAttributeRender suppresses every
        /// inline style attribute, so button looks come from CSS classes alone.
        /// </summary>
        private class HtmlWriter : HtmlTextWriter
        {
            public HtmlWriter(TextWriter writer)
                : base(writer)
            {
            }

            protected override bool OnStyleAttributeRender(string name, string value, HtmlTextWriterStyle key)
            {
                return false;
            }
        }

        [DataContract]
        internal class ToolbarButtonData
        {
            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public bool Enabled { get; set; }
        }

        [DataContract]
        internal class ToolbarData
        {
            [DataMember]
            public string Title { get; set; }

            [DataMember]
            public object Data { get; set; }

            [DataMember]
            public ToolbarButtonData[] Buttons { get; set; }
        }

        /// <summary>
        /// Only the "refresh" command is handled, and its ToolbarData result goes under the "data"
        /// key; any other command name throws NotSupportedException.
        /// </summary>
        internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
        {
            switch (request.CommandName)
            {
                case Command.Refresh:
                    return new SuccessCallbackData
                    {
                        Values =
                        {
                            { Command.ArgName.Data, ProcessRefreshCmd(GetRequestArgument(request, Command.ArgName.Target)) }
                        }
                    };
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Handlers run before any value is read, so changes they make show up in the reply.
        /// Example: target "buttons" gives a null Title and one entry per button with its ID and
        /// Enabled state, while "title" gives an empty Buttons array.
        /// </summary>
        private ToolbarData ProcessRefreshCmd(string target)
        {
            if (RefreshRequested != null)
            {
                RefreshRequested(this, EventArgs.Empty);
            }

            var toolbarData = new ToolbarData();
            var buttonsData = new List<ToolbarButtonData>();

            var getTitle = new Action(() =>
                {
                    toolbarData.Title = ToolbarText;
                });
            Action<ToolbarButton> getButton = button =>
            {
                buttonsData.Add(new ToolbarButtonData { Enabled = button.Enabled, Id = button.ID });
            };

            switch (target)
            {
                case Command.ArgValue.All:
                    getTitle();
                    _buttons.ForEach(getButton);
                    break;
                case Command.ArgValue.Buttons:
                    _buttons.ForEach(getButton);
                    break;
                case Command.ArgValue.Title:
                    getTitle();
                    break;
                // Any other target, a null one included, throws.
                default:
                    throw new NotSupportedException();
            }

            // Buttons is always set, to an empty array when buttons were not requested, and Data
            // is copied whatever the target.
            toolbarData.Buttons = buttonsData.ToArray();
            toolbarData.Data = Data;

            return toolbarData;
        }

        /// <summary>
        /// Names and values exchanged in callbacks; ArgValue.Title also serves as the title cell's
        /// cid.
        /// </summary>
        private static class Command
        {
            public const string Refresh = "refresh";

            public static class ArgName
            {
                public const string Target = "target";
                public const string Data = "data";
            }

            public static class ArgValue
            {
                public const string All = "all";
                public const string Buttons = "buttons";
                public const string Title = "title";
            }
        }

        /// <summary>
        /// Toolbar is applied both to the table and, with a second class, to the buttons and title
        /// cells.
        /// </summary>
        private static class Css
        {
            public const string Toolbar = "sm-toolbar";
            public const string ToolbarLeftPart = "sm-toolbar-left";
            public const string ToolbarRightPart = "sm-toolbar-right";
            public const string Buttons = "sm-toolbar-buttons";
            public const string Title = "sm-toolbar-title";
        }
    }
}
