using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// The result of the diagnostic.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class DiagnosticResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticResult"/> with the <paramref name="items"/>.
        /// </summary>
        /// <param name="items">Diagnostic items</param>
        public DiagnosticResult(IEnumerable<DiagnosticItem> items)
        {
            // items is not checked; null throws from ToArray. The sequence is run once here.
            Items = items.ToArray();
        }

        /// <summary>
        /// The diagnostic has been completed or not. It has been completed if all the fixtures have been completed.
        /// </summary>
        [DataMember]
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Diagnostic items.
        /// </summary>
        [DataMember]
        public DiagnosticItem[] Items;
    }
}
