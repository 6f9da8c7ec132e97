using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    /// <summary>
    /// Indicates the set of values a report parameter may accept.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ReportParameter
    {
        /// <summary>
        /// Gets or sets the report parameter name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of valid values a parameter can contain.
        /// </summary>
        /// <value>The domain type as ReportParameterDomain enumeration.</value>
        /// <remarks>
        ///<para>Valid values currently consist of Any, Lookup, and QueryOn.</para>
        ///<para>Any means the server will not validate parameter values.   They will be passed to the underlying report engine as is.</para>
        ///<para>Lookup for Montara means that the entirety of the value string is an expression (not a constant).</para>
        ///<para>Lookup mean the value will first be matched against columns in the designated lookup dataset with a column name 
        /// that corresponds to asset name.   If a match is found, the value of the expression resolved against the matching dataset column 
        /// will be used.   If a match is not found the literal value will be used.</para>
        ///<para>QueryOn for Montara means that the dataset expression is to be used to retrieve a valid set of values for the 
        /// parameter.   For QueryOn, only the first string specification in the Values array will be supplied by the cient and that 
        /// specification will be a FilterBy specification.   If the dataset exression contains the "=Parameters!Param" expression, 
        /// the value will be replaced with from the supplied FilterBy specification for the same PararmeterName.  All Parameter 
        /// references indentified in the SourceData ds expression must be contained in the supplied Parameters.  Once the dataset is 
        /// retrieved, the column specified in the VisibleColumn property will be included in the returned string[] of values.   If no 
        /// values are returned, the returned string[] will contain an empty string as its single element.</para>
        /// </remarks>
        [DataMember]
        public ReportParameterDomain Domain { get; set; }

        /// <summary>
        /// Gets or sets the report parameter values.
        /// </summary>
        [DataMember]
        public string[] Values { get; set; }
    }
}
