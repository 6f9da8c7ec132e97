/*
 * Shows a dialog containing a tag tree for assigning categories to reports, with a client script
 * that drives the assign button. On assignment the command handler gets the report ids as one
 * '$'-joined string and splits it. It then posts the ids with the chosen category ids to the
 * storage service's "tags/assign" REST endpoint under the "reports" collection. As with the other
 * dialogs, RenderScript needs _dialog from OnInit to initialize the client object.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    internal class AssignCategoriesDialog : CommandBasedCallbackableControl
    {
        private Dialog _dialog;

        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.AssignCategoriesDialog.js"; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _dialog = new Dialog
            {
                BorderStyle = BorderStyle.Solid,
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 350,
                Height = 250,
                Title = SR.AssignCategoriesDialog_Title,
                CloseButtonTitle = SR.AssignCategoriesDialogNoButtonText,
                Buttons =
                {
                    new DialogButton
                    {
                        // Clicking runs the client object's _onAssignButtonClick, e.g.
                        // "dlg1._onAssignButtonClick()" for an instance named "dlg1".
                        Name = SR.AssignCategoriesDialogYesButtonText,
                        CustomId = "_assignButton",
                        Handler = InstanceName + "._onAssignButtonClick()"
                    }
                },
                Content = new Template(x =>
                {
                    // The tag tree is placed in a panel that becomes the dialog's content.
                    var tagTree = new TagTree(true);
                    var panel = new Panel();
                    panel.Controls.Add(tagTree);
                    x.Controls.Add(panel);
                })
            };
            Controls.Add(_dialog);
        }

        protected override void RenderScript()
        {
            base.RenderScript();
            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters = { new Const { Value = _dialog.InstanceName } }
            };
            // Registered once per instance key; the client object receives the dialog's instance
            // name.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize",
                ScriptWriter.Write(initialize), true);
        }

        [Command]
        internal void Assign(string reportIds, string[] initCategoryIds, string[] resultCategoryIds)
        {
            var ids = reportIds.Split('$');
            AssignCategories(ids, initCategoryIds, resultCategoryIds);
        }


        private void AssignCategories(string[] reportIds, string[] initCategoryIds, string[] resultCategoryIds)
        {
            // With no report ids, no request is made.
            if (reportIds == null || reportIds.Length == 0)
                return;
            using (var client = CreateClient())
            {
                // The request body holds only the final category list, so the service receives the
                // complete set of tags for these reports.
                client.RestClient.Post("tags/assign",
                    new
                    {
                        collection = "reports",
                        ids = reportIds,
                        tags = resultCategoryIds
                    });
            }
        }

        private static RestStorageClient CreateClient()
        {
            // A new storage client is taken from the service factory for each assignment and
            // disposed after the single post.
            return ServiceFactory.Get<RestStorageClient>();
        }
    }
}
