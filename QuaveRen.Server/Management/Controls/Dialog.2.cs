/*
 * Renders a hidden div that the client script turns into a dialog. OnInit hides it, adds a status
 * bar and instantiates the Content template into a Content container. RenderScript registers an
 * init call with the title, size, buttons, and the resizable and modal flags. Buttons come from
 * the Buttons list and from parsed child DialogButton markup, and a close button is appended at
 * script time when ShowCloseButton is set. The status bar is rendered, and given to
 * IStatusProvider content controls as their listener, only when ShowStatusBar is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// ParseChildren(true) treats inner markup as property values. Button children still reach
    /// AddParsedSubObject.
    /// </summary>
    [ParseChildren(true), ToolboxItem(false)]
    public sealed class Dialog : ClientControl, INamingContainer
    {
        protected override string ResourceScript => "QuaveRen.Server.Management.Resources.Scripts.Dialog.js";

        private Content _content;
        private bool _showStatusBar;

        [Browsable(false), TemplateContainer(typeof(Content)),
         PersistenceMode(PersistenceMode.InnerProperty), DefaultValue(null)]
        public ITemplate Content { get; set; }

        /// <summary>
        /// The setter rebinds listeners, so changing the flag after init updates the content
        /// controls too.
        /// </summary>
        public bool ShowStatusBar
        {
            get => _showStatusBar;
            set
            {
                _showStatusBar = value;
                BindContentStatusBar();
            }
        }

        public bool ShowCloseButton { get; set; }

        [DefaultValue(true)]
        public bool Resizable
        {
            get => _resizable;
            set => _resizable = value;
        }

        public string CloseButtonTitle { get; set; }

        public string Title { get; set; }

        [DefaultValue(true)]
        public bool Modal
        {
            get => _modal;
            set => _modal = value;
        }

        [Browsable(false), PersistenceMode(PersistenceMode.InnerProperty)]
        public List<DialogButton> Buttons { get => _buttons; set => _buttons = value; }

        public StatusBar StatusBar
        {
            get => _statusBar;
            // Rebinding on assignment means content created before the bar still receives it.
            private set
            {
                _statusBar = value;
                BindContentStatusBar();
            }
        }

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The div stays hidden until the client script shows it.
            Style[HtmlTextWriterStyle.Display] = "none";

            // Created before the content so that BindContentStatusBar has a bar to hand out.
            StatusBar = new StatusBar {ID = "_statusBar", Message = ""};
            Controls.Add(StatusBar);

            if (Content != null)
            {
                _content = new Content();
                Content.InstantiateIn(_content);

                Controls.Add(_content);

                // Earlier bind calls returned early because _content was null, so binding is done
                // here once the content exists.
                BindContentStatusBar();
            }

        }

        protected override void RenderScript()
        {
            base.RenderScript();

            var buttons = BuildButtons();

            // The title is script-encoded. The width and height take only the numeric part of each
            // Unit, so 300px becomes 300. The booleans are lowercased to the script literals true
            // and false.
            var options = $"{{ title: '{System.Web.HttpUtility.JavaScriptStringEncode(Title)}', width: {(int)Width.Value}, height: {(int)Height.Value}, buttons: {buttons}, resizable: {Resizable.ToString().ToLower()}, modal: {Modal.ToString().ToLower()}}}";

            var initialization = $"{InstanceName}.init({options});";

            // The key includes the instance name, so several dialogs on a page do not replace each
            // other's init block.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, initialization, true);
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            if (ShowStatusBar)
            {
                StatusBar.RenderControl(output);
            }

            // With no Content template, only the status bar (if shown) is rendered.
            _content?.RenderControl(output);
        }

        /// <summary>
        /// Only DialogButton children are kept. Any other parsed object, such as literal text, is
        /// discarded.
        /// </summary>
        protected override void AddParsedSubObject(object obj)
        {
            if (obj is DialogButton)
            {
                _buttons.Add((DialogButton) obj);
            }
        }

        /// <summary>
        /// If the normal search fails, the search continues inside the content.
        /// </summary>
        public override Control FindControl(string id)
        {
            var control = base.FindControl(id);

            if (control == null)
            {
                if (_content == null)
                {
                    return null;
                }

                // A single UserControl child is its own naming container, so the search goes into
                // it directly. If that search misses, the result is null.
                if (_content.Controls.Count == 1 && (_content.Controls[0] as UserControl) != null)
                {
                    control = _content.Controls[0].FindControl(id);
                }
                else
                {
                    return _content.FindControl(id);
                }
            }

            return control;
        }

        private void BindContentStatusBar()
        {
            if (_content == null)
            {
                return;
            }

            // When the status bar is hidden, providers get null and so have no listener.
            var bar = ShowStatusBar ? StatusBar : null;

            foreach (Control control in _content.Controls)
            {
                var renderer = control as IStatusProvider;
                if (renderer != null)
                {
                    renderer.Listener = bar;
                }
            }
        }

        /// <summary>
        /// The close button is appended to _buttons, so it comes after the declared buttons and
        /// closes through the jQuery UI dialog call.
        /// </summary>
        private string BuildButtons()
        {
            if (ShowCloseButton)
            {
                _buttons.Add(new DialogButton
                {
                    Name = CloseButtonTitle ?? Resources.SR.DialogButton_Close,
                    CustomId = "_closeButton",
                    Handler = "$(this).dialog('close')"
                });
            }

            var sb = new StringBuilder();

            foreach (var button in _buttons.Where(x => x.Visible))
            {
                // Name is script-encoded, but Handler and CustomId are inserted as they are, so
                // Handler must be a valid script statement. Hidden buttons are skipped.
                sb.AppendFormat("{{text: '{0}', click: function() {{ {1} }}, id: '{2}' }},", System.Web.HttpUtility.JavaScriptStringEncode(button.Name), button.Handler, button.CustomId);
            }

            if (sb.Length > 0)
            {
                // Removes the trailing comma. Two buttons give "{...},{...}", and none gives "[
                // ]".
                sb.Length--;
            }

            return "[ " + sb + " ]";
        }

        private bool _resizable = true;
        private bool _modal = true;

        private List<DialogButton> _buttons = new List<DialogButton>();
        private StatusBar _statusBar;
    }
}
