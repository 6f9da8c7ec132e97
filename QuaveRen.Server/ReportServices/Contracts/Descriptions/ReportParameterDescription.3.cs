using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Describes one report parameter for clients. DataType is a type name held as a string, not a
    /// Type.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ReportParameterDescription
    {
        public ReportParameterDescription(){}
        /// <summary>
        /// Parameter name.
        /// </summary>
        [DataMember]
        public string Name
        {
            get;
            set;
        }
        /// <summary>
        /// Parameter prompt; may be set null.
        /// </summary>
        [DataMember]
        public string Prompt
        {
            get;
            set;
        }

        /// <summary>
        /// Parameter data type.
        /// </summary>
        [DataMember]
        public string DataType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a flag representing the parameter is hidden.
        /// Only parameters with <see cref="Nullable"/> or <see cref="AllowBlank"/> list values should have <see cref="Hidden"/> flag.
        /// </summary>
        [DataMember]
        public bool Hidden
        {
            // The rule in the summary is not enforced here. Any combination of Hidden, Nullable
            // and AllowBlank can be set and sent.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a flag reporesenting the parameter value is a list.
        /// </summary>
        [DataMember]
        public bool MultiValue
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a flag representing the parameter value can by null.
        /// </summary>
        [DataMember]
        public bool Nullable
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a flag representing the parameter value can as zero-length string.
        /// <note>The value is valid only if <see cref="DataType"/> is a <see cref="String"/>.</note>
        /// </summary>
        [DataMember]
        public bool AllowBlank
        {
            // Nothing here checks DataType. The flag is carried exactly as set.
            get;
            set;
        }

        /// <summary>
        /// Collection of default values for a parameter.
        /// </summary>
        [DataMember]
        public string[] DefaultValues
        {
            // Default values travel as strings whatever DataType says, so receivers must parse
            // them according to DataType.
            get;
            set;
        }
    }
}
