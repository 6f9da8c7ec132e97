using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a report parameter description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ReportParameterDescription
    {
        /// <summary>
        /// Gets or sets the report parameter name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the prompt displayed when the parameter is to be entered.
        /// </summary>
        [DataMember]
        public string Prompt { get; set; }

        /// <summary>
        /// Gets or sets the data type of the parameter.
        /// </summary>
        [DataMember]
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the parameter is hidden.
        /// </summary>
        [DataMember]
        public bool Hidden { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the parameter is multi-value.
        /// </summary>
        [DataMember]
        public bool MultiValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the parameter is nullable.
        /// </summary>
        [DataMember]
        public bool Nullable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the parameter allows blank values.
        /// </summary>
        [DataMember]
        public bool AllowBlank { get; set; }

        /// <summary>
        /// Gets or sets the default values.
        /// </summary>
        [DataMember]
        public string[] DefaultValues { get; set; }
    }
}
