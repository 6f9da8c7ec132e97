using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace="http://schemas.datadynamics.com/quaverenserver")]
    public class LookupData
    {
        public LookupData(){}
        /// <summary>
        /// The record count for the returned data.
        /// </summary>
        [DataMember]
        public int RecordCount { get; set; }
        /// <summary>
        /// The fields being returned.
        /// </summary>
        [DataMember]
        public LookupField[] Fields { get; set; }
    }
	
	[DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
	public class LookupField
	{
		/// <summary>
		/// Values starts empty. Deserialization skips constructors, so received fields may have
		/// null Values.
		/// </summary>
		public LookupField() { Values = new LookupFieldValues(); }
		/// <summary>
		/// The field name.
		/// </summary>
		[DataMember]
		public string Name { get; set; }
		/// <summary>
		/// The field value.
		/// </summary>
		[DataMember]
		public LookupFieldValues Values { get; set; }
	}

	/// <summary>
	/// Elements are declared as object, so the typed arrays listed here are made known to the
	/// serializer. An element of any other non-primitive type fails to serialize.
	/// </summary>
	[CollectionDataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
	[KnownType(typeof(string[]))]
	[KnownType(typeof(bool[]))]
	[KnownType(typeof(System.DateTime[]))]
	[KnownType(typeof(float[]))]
	[KnownType(typeof(int[]))]
	public class LookupFieldValues : List<object> { }
}
