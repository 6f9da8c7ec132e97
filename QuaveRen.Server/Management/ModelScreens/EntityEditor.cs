using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[System.ComponentModel.ToolboxItem(false)]
	public sealed class EntityEditor : CommandBasedCallbackableControl, IStatusProvider
	{
		private readonly ISemanticModelProvider _semanticModelProvider;

		internal EntityEditor(ISemanticModelProvider semanticModelProvider)
		{
			if (semanticModelProvider == null)
				throw new ArgumentNullException("semanticModelProvider");
			_semanticModelProvider = semanticModelProvider;
		}

		public event EventHandler<ParametrizedEventArgs<SemanticModel>> EditComplete;

		public string VerifyImageUrl { get; set; }
		public string VerificationSuccessfulImageUrl { get; set; }
		public string VerificationFailedImageUrl { get; set; }
		public string ObtainColumnsImageUrl { get; set; }
		public string ObtainDataImageUrl { get; set; }
		public string SelectTableImageUrl { get; set; }

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.EntityEditor.js"; }
		}
	}
}
