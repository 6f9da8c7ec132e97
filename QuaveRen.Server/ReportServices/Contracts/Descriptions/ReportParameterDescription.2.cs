/*
 * Describes one report parameter as offered to a client: name, prompt, data type as text, flags
 * for hidden, multi-value, nullable and blank input, and default values.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ReportParameterDescription
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Prompt { get; set; }

        [DataMember]
        public string DataType { get; set; }

        [DataMember]
        public bool Hidden { get; set; }

        [DataMember]
        public bool MultiValue { get; set; }

        [DataMember]
        public bool Nullable { get; set; }

        [DataMember]
        public bool AllowBlank { get; set; }

        /// <summary>
        /// Defaults are strings whatever DataType says, and the array stays null unless set.
        /// </summary>
        [DataMember]
        public string[] DefaultValues { get; set; }
    }
}
