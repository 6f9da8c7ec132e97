using System;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Names the data source view provider a resolve request asks for.
	/// </summary>
	internal class ResolveEventArgs : EventArgs
	{
		public ResolveEventArgs(string provider)
		{
			Provider = provider;
		}

		public string Provider { get; private set; }
	}
}
