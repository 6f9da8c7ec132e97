/*
 * Bundles a policy template's recurrence set, cache policy, distribution method, rendering format,
 * printer options and schedule type into one class that serializes both as a data contract and
 * through JSON.NET. All members are optional, and the class holds no logic.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Scheduling;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuaveRen.Server.Storage
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public class SharedPolicyTemplateData
    {
        /// <summary>
        /// Inside the RecurrenceSet, each rule's Termination is handled by TerminationConverter
        /// under JSON.NET and by its KnownType list under DataContractSerializer.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "JSON.NET needs a setter")]
        public RecurrenceSet RecurrenceSet { get; set; }
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "JSON.NET needs a setter")]
        public CachePolicy CachePolicy { get; set; }
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "JSON.NET needs a setter")]
        public DistributionMethod DistributionMethod { get; set; }
        [DataMember]
        public string RenderingFormat { get; set; }
        /// <summary>
        /// The member is named PrinterOptions while its type is PrintingOptions, and serialized
        /// data uses the member name.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "JSON.NET needs a setter")]
        public PrintingOptions PrinterOptions { get; set; }
        /// <summary>
        /// Under JSON.NET, StringEnumConverter writes ScheduleType as its name, and
        /// DataContractSerializer does not use that attribute.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "JSON.NET needs a setter")]
#pragma warning disable 612
        [JsonConverter(typeof(StringEnumConverter))]
#pragma warning restore 612
        public ScheduleType ScheduleType { get; set; }
    }
}
