/*
 * One row of a document list, generic over the document type. DataBind takes the row's envelope
 * from the repeater. Postback commands then switch between the default mode and the rename mode,
 * which is stored in ViewState. On Update, a rename goes through the validation check and
 * DoRename, which subclasses supply or override. OnPreRender fills the name controls and shows the
 * commands of the current mode, and each command refreshes the conditional UpdatePanel "_holder".
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Extensibility;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// One row of a document list (report, style, theme, schedule template): the child controls
    /// written inside it in the list's template show the document, and its command links post
    /// back "Rename", "Update", "Cancel" and "Select" to it. The mode survives postbacks in
    /// ViewState; the row's UpdatePanel "_holder" is refreshed after each command.
    /// </summary>
    public abstract class ResourceView<T> : ResourceView, IPostBackEventHandler where T : Document
    {
        /// <summary>
        /// The mode is kept in ViewState so it survives postbacks. A missing entry means Default.
        /// </summary>
        private enum ViewMode { Default, Rename }

        private bool _isSelected;

        public IDocumentEnvelope<T> Model { get; set; }

        public string ModelName
        {
            get { return Model.Value.Name; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // Deselecting leaves rename mode, as the model list does.
                if (_isSelected)
                    return;
                // Turning the selection off also leaves rename mode and refreshes the row. Turning
                // it on changes only the flag.
                Mode = ViewMode.Default;
                Update();
            }
        }

        public event EventHandler Selected;

        private ViewMode Mode
        {
            get { return (ViewMode)(ViewState["Mode"] ?? ViewMode.Default); }
            set { ViewState["Mode"] = value; }
        }

        /// <summary>
        /// The row's document is the repeater's current data item.
        /// </summary>
        public override void DataBind()
        {
            // The cast throws when the data item is not an envelope of T.
            Model = (IDocumentEnvelope<T>)DataBinder.GetDataItem(BindingContainer);
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            // An unknown argument changes nothing but still refreshes the row.
            switch (eventArgument)
            {
                case "Select":
                    OnSelected();
                    break;
                case "Rename":
                    // Renaming first selects the row, so subscribers see the selection before the
                    // row enters rename mode.
                    OnSelected();
                    Mode = ViewMode.Rename;
                    break;
                case "Update":
                    var editor = FindControl("_nameEditor") as ITextControl;
                    // Without an editor or a model, the row stays in its current mode.
                    if (editor == null || Model == null)
                        break;
                    // Surrounding spaces are removed, so "  Q3 Sales " becomes "Q3 Sales".
                    var name = editor.Text.Trim();
                    // When the name is rejected, the row stays in rename mode so the user can
                    // correct it.
                    if (!ValidateName((string)Model.Id, name))
                        break;
                    // An unchanged name skips the rename but still leaves rename mode.
                    if (name != ModelName)
                    {
                        DoRename(name);
                        // The value in memory is updated too, so this render shows the new name
                        // without binding again.
                        Model.Value.Name = name;
                    }
                    Mode = ViewMode.Default;
                    break;
                case "Cancel":
                    Mode = ViewMode.Default;
                    break;
            }
            // Every command refreshes the row, so mode changes reach the browser during a partial
            // postback.
            Update();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Without a model, nothing is filled and the mode is not applied.
            if (Model == null)
                return;

            // The values are filled before the controls of the mode are shown or hidden.
            UpdateView();
            if (Mode == ViewMode.Rename)
                SetRenameMode();
            else
                SetDefaultMode();
        }

        /// <summary>
        /// Shows the document's name; views add their own fields.
        /// </summary>
        protected virtual void UpdateView()
        {
            var name = FindControl("_name") as ITextControl;
            if (name != null)
                name.Text = ModelName;
            var editor = FindControl("_nameEditor") as ITextControl;
            if (editor != null)
                editor.Text = ModelName;
            var row = FindControl("_row") as WebControl;
            if (row != null)
                row.CssClass = IsSelected ? "sw-selected" : string.Empty;
        }

        protected virtual void SetDefaultMode()
        {
            SetVisible("_name", true);
            SetVisible("_nameEditor", false);
            PopulateDefaultCommands();
        }

        protected virtual void SetRenameMode()
        {
            SetVisible("_name", false);
            SetVisible("_nameEditor", true);
            PopulateRenameCommands();
        }

        protected abstract void PopulateDefaultCommands();

        protected abstract void PopulateRenameCommands();

        protected abstract bool ValidateName(string id, string name);

        protected virtual void DoRename(string newName)
        {
            // By default the envelope renames itself. Subclasses can override this to rename in
            // some other way.
            Model.Rename(newName);
        }

        private void SetVisible(string id, bool visible)
        {
            var control = FindControl(id);
            // Controls that a row's template leaves out are skipped, not treated as errors.
            if (control != null)
                control.Visible = visible;
        }

        private void OnSelected()
        {
            if (Selected != null)
                Selected(this, EventArgs.Empty);
        }

        private void Update()
        {
            var holder = FindControl("_holder") as UpdatePanel;
            // Only a conditional panel is refreshed here, because UpdatePanel.Update throws when
            // the panel's UpdateMode is Always.
            if (holder != null && holder.UpdateMode == UpdatePanelUpdateMode.Conditional)
                holder.Update();
        }
    }
}
