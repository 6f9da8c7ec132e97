using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Represents an edit form field description.
	/// </summary>
	[DataContract]
	[KnownType(typeof (bool))]
	[KnownType(typeof (System.Enum))]
	[KnownType(typeof (string))]
	public sealed class FieldDescription
	{
		/// <summary>
		/// Gets or sets field label.
		/// </summary>
		[DataMember]
		public string Name { get; set; }
		/// <summary>
		/// Gets or sets field value.
		/// </summary>
		[DataMember]
		public object Value { get; set; }
		/// <summary>
		/// Gets or sets value indicating whether the field is read only.
		/// </summary>
		[DataMember]
		public bool IsReadOnly { get; set; }
		/// <summary>
		/// Gets or sets field tooltip.
		/// </summary>
		public string Tooltip { get; set; }
	}
}
