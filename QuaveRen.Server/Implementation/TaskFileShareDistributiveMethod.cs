namespace QuaveRen.Server.Implementation
{
	using System;

	using QuaveRen.Server.Execution;
	using QuaveRen.Server.Scheduling;

	/// <summary>
	/// Target file share method.
	/// </summary>
	[Serializable]
	public class TaskFileShareDistributiveMethod : ITaskDistributiveMethod
	{
		/// <summary>
		/// Gets or sets the file name.
		/// </summary>
		/// <value>
		/// The file name.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public string FileName
		{
			// FileName and Path are kept separately, and nothing here joins them or checks either
			// one for null.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the path.
		/// </summary>
		/// <value>
		/// The path.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public string Path
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the user.
		/// </summary>
		/// <value>
		/// The user.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public string User
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>
		/// The password.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public string Password
		{
			// Held as plain text and marked as a data member like the rest, so it goes with every
			// serialized copy of this object.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets behavior when file exists.
		/// </summary>
		/// <value>
		/// A <see cref="Scheduling.ExistingFileBehavior" /> value representing behavior when a target file exists.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public ExistingFileBehavior ExistingBehavior
		{
			// Unset, this takes the ExistingFileBehavior member with value zero.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets behavior when extension is missing.
		/// </summary>
		/// <value>
		/// A <see cref="Scheduling.FileExtensionBehavior" /> value representing behavior when a target file extension is missing.
		/// </value>
		[System.Runtime.Serialization.DataMember]
		public FileExtensionBehavior ExtensionBehavior
		{
			// Unset, this takes the FileExtensionBehavior member with value zero.
			get;
			set;
		}
	}
}
