using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	///An attribute wizard user control used to create, edit attribute's expression, or change the attribute - column mapping or attribute's present.
	/// </summary>
	[ToolboxItem(false)]
	public class AttributeWizard : ClientControl, IStatusProvider
	{
		private readonly ISemanticModelProvider _semanticModelProvider;

		private Dialog _dialog;

		private AttributeSelector _attributeSelector;
		private ColumnSelector _columnSelector;
		private AttributeExpressionEditor _attributeExpressionEditor;

		///<summary>
		///Creates a new instance of attribute wizard using specified semantic model provider.
		///</summary>
		///<param name="semanticModelProvider">Semantic model provider</param>
		///<exception cref="ArgumentNullException">Raised when semantic model provider is <see langword="null"/>.</exception>
		internal AttributeWizard(ISemanticModelProvider semanticModelProvider)
		{
			// The provider is handed to every wizard page in OnInit, so it is required from the
			// start.
			if(semanticModelProvider == null)
			{
				throw new ArgumentNullException("semanticModelProvider");
			}
			_semanticModelProvider = semanticModelProvider;
		}

		/// <summary>
		///Occurs when the semantic model of study is updated.
		/// </summary>
		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		///<summary>
		///Gets the script resource used to get client-side JS functions.
		///</summary>
		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeWizard.js"; }
		}

		///<summary>
		///Initializes user control.
		///Creates the wizard <see cref="Dialog"/> with Back, Next and Finish buttons and the wizard template as its content.
		///Passes the semantic model provider to the wizard's pages and subscribes to their model updates.
		///</summary>
		///<param name="e">An <see cref="EventArgs"/>.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// The Back and Next buttons have no server handler. The client script finds them by
			// CustomId. Finish calls the wizard's client instance, so InstanceName must be set by
			// this point.
			_dialog = new Dialog
			{
				ShowCloseButton = true,
				ShowStatusBar = true,
				CloseButtonTitle = SR.DialogButton_Cancel,
				Width = Unit.Pixel(600),
				Height = Unit.Pixel(400),
				Title = SR.AttributeWizard_Title,
				Buttons =
				{
					new DialogButton { Name = SR.DialogButton_Back, CustomId = "_backButton" },
					new DialogButton { Name = SR.DialogButton_Next, CustomId = "_nextButton" },
					new DialogButton { Name = SR.DialogButton_Finish, CustomId = "_finishButton", Handler = InstanceName + ".onFinishButtonClick()" }
				},
				Content =
					new UserTemplate(
						EmbeddedResourceManager.GetVirtualPath(
							"QuaveRen.Server.Management.Resources.Templates.AttributeWizard.ascx"))
			};
			Controls.Add(_dialog);

			// Each page is looked up by its ID in the dialog's template. If a page is missing or
			// has another type, its field stays null and that page is not wired.
			_attributeSelector = _dialog.FindControl("_attributeSelector") as AttributeSelector;
			if (_attributeSelector != null)
			{
				_attributeSelector.SemanticModelProvider = _semanticModelProvider;
				_attributeSelector.ModelUpdated += OnModelUpdated;
			}
			_columnSelector = _dialog.FindControl("_columnSelector") as ColumnSelector;
			if (_columnSelector != null)
			{
				_columnSelector.SemanticModelProvider = _semanticModelProvider;
				_columnSelector.ModelUpdated += OnModelUpdated;
			}
			_attributeExpressionEditor = _dialog.FindControl("_editor") as AttributeExpressionEditor;
			if (_attributeExpressionEditor != null)
			{
				_attributeExpressionEditor.SemanticModelProvider = _semanticModelProvider;
				_attributeExpressionEditor.ModelUpdated += OnModelUpdated;
			}

			// Only errors appear in the status bar. The same bar becomes the listener that errors
			// are reported to.
			_dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error };
			Listener = _dialog.StatusBar;
		}

		/// <summary>
		/// Page updates are raised again with the wizard as the sender, so subscribers only need to
		/// listen to the wizard.
		/// </summary>
		private void OnModelUpdated(object sender, ParametrizedEventArgs<SemanticModel> e)
		{
			if (ModelUpdated != null)
			{
				ModelUpdated(this, e);
			}
		}

		///<summary>
		///Registers JS initialization through RegisterClientScriptBlock.
		///</summary>
		protected override void RenderScript()
		{
			base.RenderScript();

			var initMethodCall = ScriptExpressionDslExtension.Invoke(this.ToExpression(), "initialize", _dialog.ToExpression(), _attributeSelector.ToExpression(), _columnSelector.ToExpression(), _attributeExpressionEditor.ToExpression());
			// The key includes InstanceName, so each wizard on a page registers its own initialize
			// block rather than being dropped as a duplicate.
			this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), this.InstanceName + "_initialize",
				this.ScriptWriter.Write(initMethodCall), true);
			// Sends the [ClientProperty] members to the client, for example Listener as
			// StatusListener.
			ClientPropertiesSerializer.Serialize(this.Page.ClientScript, this);
		}

		///<summary>
		///Gets or sets status listener to report errors to.
		///</summary>
		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }
	}
}
