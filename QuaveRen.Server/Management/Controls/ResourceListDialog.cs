/*
 * Shows a collection editor in a 550 by 400 pixel dialog, listing either reports or schedules
 * depending on the type given to the constructor. OnInit builds the dialog and editor and routes
 * status messages to the dialog's status bar. RenderScript then emits the client call that links
 * this control's script object to the dialog and the editor, and serializes the client properties.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class ResourceListDialog : ClientControl, IStatusProvider
    {
        /// <summary>
        /// Fixed at construction. It chooses both the dialog title and the kind of provider the
        /// editor receives.
        /// </summary>
        private readonly ResourceListDialogType _type;
        private Dialog _dialog;
        private CollectionEditor _editor;
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.ResourceListDialog.js";
            }
        }
        [ClientProperty("StatusListener")]
        public IStatusListener Listener
        {
            get;
            set;
        }
        public ResourceListDialog(ResourceListDialogType type)
        {
            this._type = type;
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this._dialog = new Dialog
            {
                ShowStatusBar = true,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Cancel,
                Width = new Unit(550.0, UnitType.Pixel),
                Height = new Unit(400.0, UnitType.Pixel),
                Title = ((this._type == ResourceListDialogType.Reports) ? SR.ReportsOfModelDialog_Title : SR.SchedulesOfTemplateDialog_Title),
                Content = new Template(delegate(Control x)
                {
                    // _editor is assigned only when the dialog instantiates this Content template.
                    // RenderScript reads it, so the template must have run before rendering.
                    this._editor = new CollectionEditor();
                    this._editor.CollectionProviderRequested += delegate(object sender, RequestItemByKeyEventArgs<string, ICollectionProvider> args)
                    {
                        // Each request builds a new provider keyed by args.Key. Schedules gets a
                        // ScheduleListProvider and Reports a ReportListProvider; any other value
                        // throws NotSupportedException.
                        ResourceListDialogType type = this._type;
                        if (type != ResourceListDialogType.Reports)
                        {
                            if (type != ResourceListDialogType.Schedules)
                            {
                                throw new NotSupportedException("type");
                            }
                            args.RequestedItem = new ScheduleListProvider(args.Key);
                        }
                        else
                        {
                            args.RequestedItem = new ReportListProvider(args.Key);
                        }
                    };
                    x.Controls.Add(this._editor);
                })
            };
            base.Controls.Add(this._dialog);
            this.Listener = this._dialog.StatusBar;
        }
        protected override void RenderScript()
        {
            base.RenderScript();
            // The script key includes InstanceName, so each instance on a page registers its own
            // initialize call. That call receives the client expressions of the dialog and the
            // editor.
            this.Page.ClientScript.RegisterClientScriptBlock(base.GetType(), base.InstanceName + "_initialize", base.ScriptWriter.Write(this.ToExpression().Invoke("initialize", this._dialog.ToExpression(), this._editor.ToExpression())), true);
            ClientPropertiesSerializer.Serialize(this.Page.ClientScript, this);
        }
    }
}
