using System.Collections;
using System.Collections.Generic;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Specifies collection item.
    /// </summary>
    public class CollectionItemDescription : IEnumerable<FieldDescription>
    {
        /// <summary>
        /// The sequence is kept as passed, not copied. It is enumerated once per rendered row and
        /// once again when state is built. A null sequence fails in GetEnumerator.
        /// </summary>
        private readonly IEnumerable<FieldDescription> _fields;

        public CollectionItemDescription(IEnumerable<FieldDescription> fields)
        {
            _fields = fields;
        }

        /// <summary>
        /// Gets or sets the key for the item that will be persisted within the selection container.
        /// </summary>
        public string SelectionKey { get; set; }

        /// <summary>
        /// Gets or sets a CSS class that should be applied to an item.
        /// </summary>
        public string CssClass { get; set; }

        /// <inheritdoc />
        public IEnumerator<FieldDescription> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() 
        {
            return GetEnumerator();
        }
    }
}
