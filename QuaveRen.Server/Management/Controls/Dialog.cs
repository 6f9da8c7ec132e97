using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Defines the sub-component that displayed in a body part of the <see cref="Dialog"/>.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class Content : Control, INamingContainer
    {
    }

    /// <summary>
    /// Defines the button that available for user interaction inside a composition of the <see cref="Dialog"/>.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class DialogButton : Control
    {
        /// <summary>
        /// Name displayed in UI.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Custom ID.
        /// </summary>
        public string CustomId { get; set; }

        /// <summary>
        /// Client function used as click handler.
        /// </summary>
        public string Handler { get; set; }
    }

    /// <summary>
    /// Embeds a graphical window inside a browser's window.
    /// </summary>
    [ParseChildren(true)]
    [ToolboxItem(false)]
    public sealed class Dialog : ClientControl, INamingContainer
    {
        #region Fields

        /// <summary>
        /// Resizable.
        /// </summary>
        private bool _resizable = true;
        
        /// <summary>
        /// Modal.
        /// </summary>
        private bool _modal = true;

        /// <summary>
        /// Content.
        /// </summary>
        private Content _content;

        /// <summary>
        /// Whether the status bar is shown.
        /// </summary>
        private bool _showStatusBar;

        /// <summary>
        /// Status bar.
        /// </summary>
        private StatusBar _statusBar;
        
        /// <summary>
        /// Buttons. 
        /// </summary>
        private List<DialogButton> _buttons = new List<DialogButton>();

        #endregion

        /// <summary>
        /// Gets the client script resource.
        /// </summary>
        protected override string ResourceScript
        {
            // Embedded resource name of the client script. It must match the resource's
            // namespace-qualified path in the assembly.
            get { return "QuaveRen.Server.Management.Resources.Scripts.Dialog.js"; }
        }

        /// <summary>
        /// Gets or sets the value indicating whether a dialog's buttons is shown and <see cref="StatusBar"/> is available from inside content.
        /// </summary>
        /// <returns>true if the dialog's status bar is displayed; otherwise, false. The default is false.</returns>
        public bool ShowStatusBar
        {
            get { return _showStatusBar; }
            set {
                _showStatusBar = value;
                // Rebinding on every change keeps content listeners in step even when the flag is
                // set after OnInit. Before OnInit, _content is null and the call does nothing.
                BindContentStatusBar();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog title bar close button (X) is shown.
        /// </summary>
        /// <returns> true if the dialog's title bar close button is displayed; otherwise, false. The default is false.</returns>
        public bool ShowCloseButton { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog can be resized using a resize handle, which appears in the lower right corner of the dialog (example). Resizable can be enabled on any element.
        /// </summary>
        /// <returns>true if the dialog can be resized; otherwise, false. The default is true.</returns>
        [System.ComponentModel.DefaultValue(true)]
        public bool Resizable
        {
            get { return _resizable; }
            set { _resizable = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating the text of dialog close button.
        /// </summary>
        /// <returns> String that specifies the text for the dialog's 'Close' button title or header element. The default is "Close".</returns>
        public string CloseButtonTitle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the text of dialog title bar.
        /// </summary>
        /// <returns>String that specifies the text for the dialog's title or header element.</returns>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog is modal.
        /// </summary>
        /// <returns>true if the dialog is modal; otherwise, false.</returns>
        [System.ComponentModel.DefaultValue(true)]
        public bool Modal
        {
            get { return _modal; }
            set { _modal = value; }
        }

        /// <summary>
        /// Gets the status bar control.
        /// </summary>
        public StatusBar StatusBar 
        {
            get { return _statusBar; }
            private set 
            { 
                _statusBar = value;
                // Rebinds so content controls receive the new status bar while ShowStatusBar is
                // on.
                BindContentStatusBar(); 
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the contents of dialog body.
        /// </summary>
        /// <returns> Contains the markup to show the dialog contents.</returns>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(null)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(Content))]
        public ITemplate Content { get; set; }

        /// <summary>
        /// Gets or sets a list of custom buttons.
        /// </summary>
        /// <returns> Contains the markup to show the dialog contents.</returns>
        [System.ComponentModel.Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<DialogButton> Buttons 
        {
            get { return _buttons; }
            set { _buttons = value; }
        }

        /// <summary>
        /// Gets the HTML tag of this control.
        /// </summary>
        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        /// <summary>
        /// Raises the Init event during the control's lifecycle.        
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The markup stays hidden until the client script turns it into a dialog.
            Style[HtmlTextWriterStyle.Display] = "none";
            // The status bar is always created and added, even when hidden, so it exists before
            // content is bound and takes part in the page lifecycle. It is rendered only when
            // ShowStatusBar is true.
            this.StatusBar = new StatusBar { ID = "_statusBar", Message = "" };
            this.Controls.Add(this.StatusBar);

            if (this.Content != null)
            {
                // The template is instantiated in OnInit so its controls exist before view state
                // and postback data are loaded.
                _content = new Content();
                this.Content.InstantiateIn(_content);
                this.Controls.Add(_content);

                // Needed because a ShowStatusBar value set from markup reached the setter while
                // _content was still null.
                BindContentStatusBar();
            }
        }

        /// <summary>
        /// Registers client script used to initialize client control.
        /// </summary>
        protected override void RenderScript()
        {
            base.RenderScript();

            var buttons = BuildButtons();

            // Example: Title "Edit", Width 400px and Height 300px give "{ title: 'Edit', width:
            // 400, height: 300, buttons: [ ... ], resizable: true, modal: true}". Width and Height
            // are truncated to whole numbers with the unit dropped. A null Title gives an empty
            // title, and only its single quotes are escaped. ToLower turns "True" into the script literal
            // true.
            var args = String.Format(@"{{ title: '{0}', width: {1}, height: {2}, buttons: {3}, resizable: {4}, modal: {5}}}",
                (this.Title ?? String.Empty).Replace("'", "\\'"), (int)this.Width.Value, (int)this.Height.Value, buttons, this.Resizable.ToString().ToLower(), this.Modal.ToString().ToLower());
            var script = String.Format("{0}.init({1});", this.InstanceName, args);
            // The key includes InstanceName, so each dialog registers its own init block, and a
            // repeated registration with the same key is ignored.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "init:" + InstanceName, script, true);
        }

        /// <summary>
        /// Renders the contents of the control.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter output)
        {
            // The status bar is rendered before the content so it appears above it.
            if (ShowStatusBar)
                this.StatusBar.RenderControl(output);
            if (_content != null)
                _content.RenderControl(output);
        }

        /// <content>
        /// Provides automatic parsing of <see cref="Buttons"/> controls when they are declared on the page.
        /// </content>
        protected override void AddParsedSubObject(object obj)
        {
            // Only DialogButton children are kept. Anything else parsed inside the tag, including
            // literal whitespace, is discarded. Because base is not called, parsed buttons never
            // join Controls.
            var button = obj as DialogButton;
            if (button != null) 
                _buttons.Add(button);
        }

        /// <content>
        /// Searches the current naming container for the specified server control.
        /// </content>
        public override Control FindControl(string id)
        {
            var retval = base.FindControl(id);
            if (retval == null)  
            {
                // Without a template there is nothing else to search.
                if (_content == null)
                    return null;
                // A single UserControl child is its own naming container, so the search continues
                // from inside it.
                if (_content.Controls.Count == 1 && _content.Controls[0] is UserControl)
                    retval = _content.Controls[0].FindControl(id);
                else
                    retval = _content.FindControl(id);
            }
            return retval;
        }

        /// <summary>
        /// Binds contents status bar.
        /// </summary>
        private void BindContentStatusBar()
        {
            if (_content == null)
                return;

            // Content controls get a null listener while the status bar is hidden. Only direct
            // children of _content are bound, so nested IStatusProvider controls are not reached.
            var statusBar = ShowStatusBar ? StatusBar : null;
            foreach (var control in _content.Controls)
            {
                if (control is IStatusProvider)
                    ((IStatusProvider)control).Listener = statusBar;
            }
        }

        /// <summary>
        /// Builds JSON object that defines user buttons.
        /// </summary>
        private string BuildButtons()
        {
            // The close button is appended after the custom buttons, so it comes last. Its handler
            // closes the dialog through jQuery UI.
            if (ShowCloseButton)
                _buttons.Add(new DialogButton { Name = CloseButtonTitle ?? Management.Resources.SR.DialogButton_Close, CustomId = "_closeButton", Handler = "$(this).dialog('close')" });

            var builder = new StringBuilder();
            // Buttons with Visible set to false are left out. Name and CustomId are placed inside
            // single-quoted strings, and Handler is inserted as raw script.
            foreach (var button in _buttons.Where(x => x.Visible))
                builder.AppendFormat("{{text: '{0}', click: function() {{ {1} }}, id: '{2}' }},", (button.Name ?? String.Empty).Replace("'", "\\'"), button.Handler, button.CustomId);

            // Drops the trailing comma, so no visible buttons gives "[  ]". Example with one
            // button: "[ {text: 'OK', click: function() { save() }, id: 'ok' } ]".
            if (builder.Length > 0)
                builder.Length--; //Remove last ','
            return "[ " + builder + " ]";
        }
    }
}
