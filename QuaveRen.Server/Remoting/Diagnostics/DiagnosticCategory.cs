/*
 * A named group of diagnostic items sent to clients. The constructors reject a null name or item
 * sequence and copy the items into an array at once, so later changes to the source sequence do
 * not affect the category; a string name becomes a message with no data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class DiagnosticCategory : DiagnosticItem
    {
        [DataMember]
        public DiagnosticItem[] Items;

        public DiagnosticCategory(string name, IEnumerable<DiagnosticItem> items)
            : this(DiagMessage.Create(name), items)
        {

        }

        public DiagnosticCategory(DiagMessage name, IEnumerable<DiagnosticItem> items)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (items == null) throw new ArgumentNullException("items");
            Name = name;
            Items = items.ToArray();
        }

        [DataMember]
        public DiagMessage Name { get; set; }
    }
}
