using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class AttributeExpressionEditor : CommandBasedCallbackableControl, IStatusProvider
	{
		internal ISemanticModelProvider SemanticModelProvider { get; set; }

		public Dialog Dialog { get; private set; }

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.AttributeExpressionEditor.js"; }
		}

		internal static AttributeExpressionEditor CreateDialog(ISemanticModelProvider semanticModelProvider)
		{
			return new AttributeExpressionEditor { SemanticModelProvider = semanticModelProvider };
		}
	}
}
