/*
 * Result of one Diagnose call: the items, copied into an array at construction, and IsCompleted,
 * which the service sets only when setup and every fixture ran without error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class DiagnosticResult
    {
        [DataMember]
        public DiagnosticItem[] Items;

        public DiagnosticResult(IEnumerable<DiagnosticItem> items)
        {
            Items = items.ToArray();
        }

        [DataMember]
        public bool IsCompleted { get; set; }
    }
}
