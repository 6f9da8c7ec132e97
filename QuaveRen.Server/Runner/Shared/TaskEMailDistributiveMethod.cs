namespace QuaveRen.Server.Implementation
{
	using System;

	using QuaveRen.Server.Execution;

	/// <summary>
	/// Target e-mail method: recipients, subject and body of the mail, and whether the result goes
	/// as a link, as attachments or both.
	/// </summary>
	[Serializable]
	public class TaskEMailDistributiveMethod : ITaskDistributiveMethod
	{
		/// <summary>
		/// Gets or sets the recipients, comma separated.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string To { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string Subject { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string MessageBody { get; set; }

		[System.Runtime.Serialization.DataMember]
		public bool AsLink { get; set; }

		[System.Runtime.Serialization.DataMember]
		public bool AsAttachment { get; set; }

		/// <summary>
		/// Gets or sets the base address of links to the result.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string BaseUri { get; set; }

		/// <summary>
		/// Gets or sets the template of the attachment's file name.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string AttachmentTemplate { get; set; }
	}
}
