using System.Runtime.Serialization;
using System;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.SchedulingFake
{
	/// <summary>
	/// Represents frequency of a schedule or policy.
	/// </summary>
	[Obsolete]
	[DataContract(Name = "Frequency", Namespace = "http://schemas.datacontract.org/2004/07/QuaveRen.Server.Scheduling")]
	public enum Frequency
	{
		/// <summary>
		/// Every N seconds.
		/// <para> Supported parameters: Frequency, Second, Minute, Hour, Day, Month. </para>
		/// </summary>
		[EnumMember]
		Secondly,
		/// <summary>
		/// Every N minutes.
		/// <para> Supported parameters: Frequency, Minute, Hour, Day, Month. </para>
		/// </summary>
		[EnumMember]
		Minutely,
		/// <summary>
		/// Every N hour.
		/// <para> Supported parameters: Frequency, Hour, Day, Month. </para>
		/// </summary>
		[EnumMember]
		Hourly,
		/// <summary>
		/// Once a day.
		/// <para> Supported parameters: Frequency, Day, Month, Second, Minute, Hour. </para>
		/// </summary>
		[EnumMember]
		Daily,
		/// <summary>
		/// Once a week or N weeks.
		/// <para> Supported parameters: Frequency, Day, Month, Second, Minute, Hour, Week. </para>
		/// </summary>
		[EnumMember]
		Weekly,
		/// <summary>
		/// Once a month or N months.
		/// <para> Supported parameters: Frequency, Day, Month, Second, Minute, Hour. </para>
		/// </summary>
		[EnumMember]
		Monthly,
		/// <summary>
		/// Once a year or N years.
		/// <para> Supported parameters: Frequency, Day, Month, Second, Minute, Hour. </para>
		/// </summary>
		[EnumMember]
		Yearly
	}

	/// <summary>
	/// Represents existing folder files behavior for deliver action.
	/// </summary>
	[Obsolete]
	public enum ExistingFileBehavior : byte
	{
		/// <summary>
		/// File overwriting behavior is not specified.
		/// </summary>
		NotSpecified = 0,
		/// <summary>
		/// If a file already exists it will be rewritten.
		/// </summary>
		Overwrite = 1,
		/// <summary>
		/// If a file already exists a new file name will be incremented
		/// </summary>
		Increment = 2
	}

	/// <summary>
	/// Represents whether pre-configured file extension should be added to the file name.
	/// </summary>
	[Obsolete]
	public enum FileExtensionBehavior : byte
	{
		/// <summary>
		/// File extension behavior is not specified.
		/// </summary>
		NotSpecified = 0,
		/// <summary>
		/// Add the file extension.
		/// </summary>
		Add = 1,
		/// <summary>
		/// Do not add file extension.
		/// </summary>
		DontAdd = 2
	}

	/// <summary>
	/// Defines policy type.
	/// </summary>
	[Obsolete]
	public enum PolicyType : byte
	{
		/// <summary>
		/// Represents a policy used by scheduled delivery.
		/// </summary>
		ScheduledPolicy = 0,
		/// <summary>
		/// Represents a policy used by cache mechanism.
		/// </summary>
		CachePolicy = 1,
		/// <summary>
		/// Represents a policy used by system scheduled delivery.
		/// </summary>
		SystemScheduledPolicy = 2
	}
}
