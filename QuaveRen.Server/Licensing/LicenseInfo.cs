using System.Runtime.Serialization;

namespace QuaveRen.Server.Licensing
{
	/// <summary>
	/// Provides license information.
	/// </summary>
	[DataContract(Namespace = QuaveRenServiceModel.SchemaNamespace)]
	public sealed class LicenseInfo
	{
		/// <summary>
		/// Creates an instance of a new class.
		/// </summary>
		public LicenseInfo()
		{
		}

		/// <summary>
		/// Creates an instance of a new class with serial key, package and status specified.
		/// </summary>
		/// <param name="serialKey">Serial key.</param>
		/// <param name="package">Current package.</param>
		/// <param name="status">License status.</param>
		/// <param name="daysLeft">The number of days left until license expiration.</param>
		public LicenseInfo(string serialKey, PackageCode package, LicenseStatus status, int daysLeft)
		{
			// Nothing here ties DaysLeft to Status. Callers must pass 0 themselves when the status
			// is not Ok, to match the documented rule. A null serial key is accepted.
			SerialKey = serialKey;
			Package = package;
			Status = status;
			DaysLeft = daysLeft;
		}

		/// <summary>
		/// Gets the serial key.
		/// </summary>
		[DataMember]
		public string SerialKey { get; set; }

		/// <summary>
		/// Gets the current product package. <see cref="QuaveRen.Server.Licensing.PackageCode.None"/>
		/// represents invalid or uninitialized license.
		/// </summary>
		[DataMember]
		public PackageCode Package { get; set; }

		/// <summary>
		/// Gets the current license status.
		/// </summary>
		[DataMember]
		public LicenseStatus Status { get; set; }

		/// <summary>
		/// Gets the number of days left until license expiration. For other than Ok status, the value is 0.
		/// </summary>
		[DataMember]
		public int DaysLeft { get; set; }
	}
}
