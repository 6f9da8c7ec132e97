using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
using InvalidOperationException = System.InvalidOperationException;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	/// This user control is used as a confirmation dialog window.
	/// Remove Security Filter confirmation dialog consists of two panels and Dialog control itself.
	/// Panels contains different cases when user tries to remove Security Filter.
	/// </summary>
	/// <example>
	/// If Security Filter doesn't reference any entity but it already has attribute assigned,
	/// checkbox panel is shown asking if Studio should remove Security filter itself only or remove it together with attribute.
	/// </example>
	internal sealed class RemoveConfirmationDialog : CommandBasedCallbackableControl
	{
		private readonly SecurityFilterEditor _editor;

		private Dialog _dialog;

		/// <summary>
		/// Constructor for creating RemoveConfirmationDialog instance.
		/// </summary>
		/// <param name="editor">Security Filter Editor</param>
		public RemoveConfirmationDialog(SecurityFilterEditor editor)
		{
			// The editor must not be null, because OnInit reads its InstanceName for the OK
			// handler.
			_editor = editor;
		}

		/// <summary> 
		/// Returns a resource name to retrieve a script from.
		/// </summary> 
		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.RemoveConfirmationDialog.js"; }
		}

		/// <summary>
		/// This method overriden to create a confirmation dialog and its content inside it.
		/// There are the following main panels, which contain all of the remove dialog's controls:
		/// - Panel "_modeWithRefs": the list of referencing entities and the remove options (remove all or leave the attribute).
		/// - Panel "_modeNoRefs": the checkbox to leave the attribute.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs">EventArgs</see> object.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			_dialog = new Dialog
				{
					ID = "_removeConfirmationDialog",
					ShowStatusBar = false,
					ShowCloseButton = true,
					CloseButtonTitle = SR.DialogButton_Cancel,
					Width = Unit.Pixel(400),
					Height = Unit.Pixel(220),
					Title = SR.SecurityFilterEditor_RemoveConfirmationTitle,
					Buttons =
						{
							new DialogButton
								{
									// OK hands the decision to the editor's client instance.
									// Cancel only closes the dialog.
									Name = SR.DialogButton_Ok,
									CustomId = "_okButton",
									Handler = _editor.InstanceName + ".onRemoveConfirmed();"
								}
						},
					Content = new Template(x =>
						{
							var modeWithReferencedEntitiesPanel = new Panel { ID = "_modeWithRefs" };
							modeWithReferencedEntitiesPanel.Style.Add("padding", "12px");
							// Both mode panels start hidden. The mode returned by Show decides
							// which one is displayed on the client.
							modeWithReferencedEntitiesPanel.Style.Add("display", "none");
							modeWithReferencedEntitiesPanel.Controls.Add(new Label
								{
									Text = SR.SecurityFilterEditor_LabelExpressionUsedInEntities
								});
							modeWithReferencedEntitiesPanel.Controls.Add(new Label { ID = "_referencedEntities" });
							var removeAllOption = new RadioButton
							{
								ID = "_removeAllOption",
								Text = SR.SecurityFilterEditor_RemoveAllOption,
								GroupName = "RemoveOptions"
							};
							// Both radio buttons share GroupName, so only one can be chosen.
							// Leaving the attribute is the default, so confirming without a choice
							// keeps it.
							var removeRefOption = new RadioButton
							{
								ID = "_removeRefOption",
								Text = SR.SecurityFilterEditor_LeaveAttributeOption,
								GroupName = "RemoveOptions",
								Checked = true
							};
							var removeOptionsPanel = new Panel { ID = "_removeOptions" };
							removeOptionsPanel.Style.Add("padding", "8px");
							removeOptionsPanel.Controls.Add(removeAllOption);
							// Label text is rendered without encoding, so this produces two line
							// breaks between the options.
							removeOptionsPanel.Controls.Add(new Label{Text = "<br/><br/>"});
							removeOptionsPanel.Controls.Add(removeRefOption);
							modeWithReferencedEntitiesPanel.Controls.Add(removeOptionsPanel);

							var modeWithoutReferencedEntitiesPanel = new Panel { ID = "_modeNoRefs" };
							modeWithoutReferencedEntitiesPanel.Style.Add("padding", "12px");
							modeWithoutReferencedEntitiesPanel.Style.Add("display", "none");
							// Checked by default, so confirming without changes removes only the
							// filter and keeps the attribute.
							var leaveAttributeCheckBox = new CheckBox
							{
								ID = "_leaveAttribute",
								Text = SR.SecurityFilterEditor_LeaveAttribute,
								Checked = true
							};
							modeWithoutReferencedEntitiesPanel.Controls.Add(leaveAttributeCheckBox);

							var contentControl = new Panel();
							contentControl.Controls.Add(modeWithReferencedEntitiesPanel);
							contentControl.Controls.Add(modeWithoutReferencedEntitiesPanel);
							x.Controls.Add(contentControl);
						})
				};
			Controls.Add(_dialog);
		}

		///<summary>
		///Registers JS initialization through RegisterClientScriptBlock.
		///</summary>
		protected override void RenderScript()
		{
			base.RenderScript();
			var initMethodCall = ScriptExpressionDslExtension.Invoke(this.ToExpression(), "initialize", _dialog.ToExpression());
			this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), this.InstanceName + "_initialize",
				this.ScriptWriter.Write(initMethodCall), true);
		}

		/// <summary>
		/// Method is executed by a "Show" command from a JS code.
		/// This method verifies if Security Filter of the specified entity is referenced
		/// in other places (in other entities).
		/// If it is referenced by more than one entity, the "withRefs" mode is returned, otherwise "noRefs".
		/// </summary>
		/// <param name="entityId">ID of entity</param>
		/// <param name="mode">Mode of checkbox panel</param>
		/// <param name="referencedEntities"> Inserts a string of entities, where Security Filter expression is being referenced to. </param>
		[Command]
		internal void Show(string entityId, out string mode, out string referencedEntities)
		{
			var securityFilterEntity = _editor.FindEntity(entityId);
			// These defaults apply when the entity has no security filter: "noRefs" with an empty
			// list.
			mode = "noRefs";
			referencedEntities = "";
			var securityFilter = SecurityFilterEditor.GetSecurityFilter(securityFilterEntity);
			if (securityFilter != null)
			{
				var referencedEntitiesArray = _editor.GetReferencedEntities(securityFilter).ToArray();
				// One referencing entity still counts as "noRefs". For example, entities A and B
				// give "withRefs" with "A, B", while A alone gives "noRefs" with "A".
				if (referencedEntitiesArray.Count() > 1)
				{
					mode = "withRefs";
				}
				referencedEntities = string.Join(", ", referencedEntitiesArray.Select(x => x.Name).ToArray());
			}
		}
	}
}
