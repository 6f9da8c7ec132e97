/*
 * Builds and drives a confirmation dialog for removing an entity's security filter. During init it
 * builds a dialog with two initially hidden panels: one with a list of referencing entities and
 * two radio options, the other with a single checkbox. It then adds the dialog to the control
 * tree. When the script is rendered, it registers a client call that passes the dialog to this
 * control's client-side initialize method. The Show command looks up the entity and returns a mode
 * string plus the comma-joined names of the entities its filter references.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl {
	internal sealed class RemoveConfirmationDialog : CommandBasedCallbackableControl {
		private readonly SecurityFilterEditor _editor;
		private Dialog _dialog;

		public RemoveConfirmationDialog(SecurityFilterEditor editor) {
			_editor = editor;
		}

		protected override string ResourceScript {
			get { return "QuaveRen.Server.Management.Resources.Scripts.RemoveConfirmationDialog.js"; }
		}

		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			_dialog = new Dialog() {
				ID = "_removeConfirmationDialog",
				ShowStatusBar = false,
				ShowCloseButton = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = 400,
				Height = 220,
				Title = SR.SecurityFilterEditor_RemoveConfirmationTitle,
				Buttons = {
					new DialogButton() {
						Name = SR.DialogButton_Ok,
						CustomId = "_okButton",
						Handler = _editor.InstanceName + ".onRemoveConfirmed();"
					},
				},
				Content = new Template(x => {
					var panel1 = new Panel() { ID = "_modeWithRefs" };
					panel1.Style.Add("padding", "12px");
					panel1.Style.Add("display", "none");
					panel1.Controls.Add(new Label() { Text = SR.SecurityFilterEditor_LabelExpressionUsedInEntities });
					panel1.Controls.Add(new Label() { ID = "_referencedEntities" });
					var removeAllOption = new RadioButton() { ID = "_removeAllOption", Text = SR.SecurityFilterEditor_RemoveAllOption, GroupName = "RemoveOptions" };
					// Checked by default, so this option starts selected within the RemoveOptions
					// group.
					var leaveAttributeOption = new RadioButton() { ID = "_removeRefOption", Text = SR.SecurityFilterEditor_LeaveAttributeOption, GroupName = "RemoveOptions", Checked = true };

					var removeOptions = new Panel() { ID = "_removeOptions" };
					removeOptions.Style.Add("padding", "8px");
					removeOptions.Controls.Add(removeAllOption);
					removeOptions.Controls.Add(new Label() { Text = "<br/><br/>" });
					removeOptions.Controls.Add(leaveAttributeOption);
					panel1.Controls.Add(removeOptions);

					var panel2 = new Panel() { ID = "_modeNoRefs" };
					panel2.Style.Add("padding", "12px");
					panel2.Style.Add("display", "none");
					var leaveAttribute = new CheckBox() { ID = "_leaveAttribute", Text = SR.SecurityFilterEditor_LeaveAttribute, Checked = true };
					panel2.Controls.Add(leaveAttribute);

					var content = new Panel();
					content.Controls.Add(panel1);
					content.Controls.Add(panel2);
					x.Controls.Add(content);
				}),
			};
			Controls.Add(_dialog);
		}

		protected override void RenderScript() {
			base.RenderScript();
			var methodInvokeExpr = this.ToExpression().Invoke("initialize", _dialog.ToExpression());
			// Keying the block by instance name lets each control instance register its own
			// initialize call once.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), this.InstanceName + "_initialize", ScriptWriter.Write(methodInvokeExpr), true);
		}

		[Command]
		internal void Show(string entityId, out string mode, out string referencedEntities) {
			var entity = _editor.FindEntity(entityId);
			// These defaults are returned unchanged when the entity has no security filter.
			mode = "noRefs";
			referencedEntities = "";

			var attr = SecurityFilterEditor.GetSecurityFilter(entity);
			if(attr != null) {
				var refs = _editor.GetReferencedEntities(attr).ToArray();
				// Only more than one reference switches mode: refs [A] gives "noRefs" with "A",
				// while [A, B] gives "withRefs" with "A, B".
				if(refs.Count() > 1)
					mode = "withRefs";
				referencedEntities = string.Join(", ", refs.Select(x => x.Name).ToArray());
			}
		}
	}
}
