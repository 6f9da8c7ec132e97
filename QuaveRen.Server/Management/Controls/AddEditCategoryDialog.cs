/*
 * Builds a fixed-size server dialog for entering a category name and picking a location, and links
 * it to its client-side object. OnInit creates the dialog with a single apply button and a
 * template that lays the inputs out in a two-column table. RenderScript then registers a script
 * block that calls the client object's initialize method with the dialog's instance name.
 * RenderScript reads _dialog, so OnInit must have run first.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    internal class AddEditCategoryDialog : ClientControl
    {
        private Dialog _dialog;

        /// <summary>
        /// Name of the embedded script resource that the base class loads for this control.
        /// </summary>
        protected override string ResourceScript
        {
            get { return "QuaveRen.Server.Management.Resources.Scripts.TagTree.js"; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Built and added during Init so the dialog and its child inputs are in the control
            // tree before view state and posted values are loaded.
            _dialog = new Dialog
            {
                BorderStyle = BorderStyle.Solid,
                ShowStatusBar = true,
                ShowCloseButton = true,
                Width = 270,
                Height = 200,
                Title = SR.AddEditCategoryDialog_Title,
                CloseButtonTitle = SR.AddEditCategoryDialogNoButtonText,
                Buttons =
                {
                    new DialogButton
                    {
                        Name = SR.AddUpdateButtonText,
                        CustomId = "_addUpdateButton",
                        Handler = InstanceName + "._onAddEditApplyButtonClick()"
                    }
                },
                Content = new Template(x =>
                {
                    var table = new Table { CssClass = "add-edit-category-dialog-table" };
                    // A null control yields an empty styled cell, so every row keeps two columns.
                    Func<WebControl, TableCell> createCell = c =>
                    {
                        var cell = new TableCell { CssClass = "add-edit-category-dialog-column" };
                        if (c != null) cell.Controls.Add(c);
                        return cell;
                    };
                    // Appends a two-cell row to the shared table, with the label or blank cell on
                    // the left and the input on the right.
                    Action<WebControl, WebControl> addRow = (c1, c2) =>
                    {
                        var row = new TableRow();
                        row.Cells.Add(createCell(c1));
                        row.Cells.Add(createCell(c2));
                        table.Rows.Add(row);
                    };

                    var lblName = new Label
                    {
                        Text = SR.AddEditCategoryDialogNameLabelText,
                        CssClass = "add-edit-category-dialog-label"
                    };

                    var txbName = new TextBox
                    {
                        ID = "categoryNameTextbox",
                        Width = new Unit("156px")
                    };

                    // Linked to the text box through its ID, so renaming "categoryNameTextbox"
                    // also requires updating ControlToValidate; it fires only when the
                    // "categoryEditor" group is validated.
                    var reqName = new RequiredFieldValidator
                    {
                        ID = "nameValidator",
                        Display = ValidatorDisplay.Dynamic,
                        CssClass = "error-message",
                        ErrorMessage = SR.CategoryNameValidationError,
                        ControlToValidate = txbName.ID,
                        ValidationGroup = "categoryEditor"
                    };

                    var lblLocation = new Label
                    {
                        Text = SR.AddEditCategoryDialogLocationLabelText,
                        CssClass = "add-edit-category-dialog-label"
                    };

                    // No items are added on the server; the list is left empty here.
                    var ddlLocation = new DropDownList
                    {
                        ID = "categoriesList",
                        CssClass = "add-edit-category-dialog-categoriesList"
                    };

                    // Rows are added in this order: the name input, then its validator under the
                    // input column with a blank label cell, then the location list.
                    addRow(lblName, txbName);
                    addRow(null, reqName);
                    addRow(lblLocation, ddlLocation);

                    var panel = new Panel();
                    panel.Controls.Add(table);
                    x.Controls.Add(panel);
                })
            };
            Controls.Add(_dialog);
        }

        protected override void RenderScript()
        {
            base.RenderScript();
            // Describes a client call to initialize on this control's instance, passing the
            // dialog's client instance name as its only argument.
            var initialize = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
            {
                Parameters = { new Const { Value = _dialog.InstanceName } }
            };
            // The key combines the type and InstanceName plus "_initialize", so the block is
            // emitted once per instance even if registered again; true wraps it in script tags.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize",
                ScriptWriter.Write(initialize), true);
        }
    }
}
