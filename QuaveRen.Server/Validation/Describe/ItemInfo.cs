using System;


namespace QuaveRen.Server.Validation.Describe
{
	/// <summary>
	/// Provides base functionality for single/multi resource validation result.
	/// </summary>
	[Serializable]
	public abstract class ItemInfo
	{
		/// <summary>
		/// Protected, so only derived types such as CodeReportInfo are created.
		/// </summary>
		protected ItemInfo()
		{
		}
	}
}
