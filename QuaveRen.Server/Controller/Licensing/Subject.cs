using System;

namespace QuaveRen.Server.Controller.Licensing
{
	// Subject - something with license
	// Some container-independent data
	// Some properties can be null - but cannot be implemented by data limitation
	internal class Subject
	{
		/// <summary>
		/// Filled with the agent Id; SerialKey is null when the agent has no license.
		/// </summary>
		public Guid SubjectId;
		public string SerialKey;
	}
}
