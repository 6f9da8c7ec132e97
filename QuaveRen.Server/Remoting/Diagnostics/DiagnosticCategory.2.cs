using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Part of the organization in the diagnostic tree.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public sealed class DiagnosticCategory : DiagnosticItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticCategory"/> with the <paramref name="name"/> and <paramref name="items"/>.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="items">Diagnostic items</param>
        public DiagnosticCategory(string name, IEnumerable<DiagnosticItem> items)
            : this(DiagMessage.Create(name), items)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticCategory"/> with the <paramref name="name"/> and <paramref name="items"/>.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="items">Diagnostic items</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="items"/> is null</exception>
        public DiagnosticCategory(DiagMessage name, IEnumerable<DiagnosticItem> items)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            Name = name;
            // Items is copied into an array at once, so a lazy sequence such as the output of
            // Merge is run only one time.
            Items = items.ToArray();
        }

        /// <summary>
        /// Displayable category.
        /// </summary>
        [DataMember]
        public DiagMessage Name { get; set; }

        /// <summary>
        /// Diagnostic items.
        /// </summary>
        [DataMember]
        public DiagnosticItem[] Items;
    }
}
