using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="Attribute"/> objects representing variations.
    /// </summary>
    /// <remarks>
    /// Changes made to this collection are not executed immediately. SemanticQuery 
    /// can be executed to apply the changes.
    /// </remarks>
    public class VariationCollection : Collection<Attribute>
    {
        /// <summary>
        /// The attribute these variations belong to; every item added gets it as VariationOf.
        /// </summary>
        private readonly Attribute _attribute;

        /// <summary>
        /// Initializes a new instance of the <b>VariationCollection</b> class.
        /// </summary>
        /// <param name="attribute">attribute</param>
        internal VariationCollection(Attribute attribute)
        {
            if (attribute == null) throw new ArgumentNullException("attribute");
            _attribute = attribute;
        }

        /// <summary>
        /// Adds the objects contained in the specified collection to this collection.
        /// </summary>
        /// <param name="enumerable">enumerable</param>
        public void AddRange(IEnumerable<Attribute> enumerable)
        {
            foreach (var item in enumerable)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Removes all elements from the collection.
        /// </summary>
        protected override void ClearItems()
        {
            // Each variation loses its VariationOf link before the list is emptied.
            foreach (var item in this.Items)
                item.VariationOf = null;

            base.ClearItems();
        }

        /// <summary>
        /// Inserts the given <see cref="Attribute"/> into the collection.
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="item">item</param>
        protected override void InsertItem(int index, Attribute item)
        {
            // The link is set only after a successful base insert.
            base.InsertItem(index, item);
            item.VariationOf = _attribute;
        }

        /// <summary>
        /// Removes a specific <see cref="Attribute"/> from this collection.
        /// </summary>
        /// <param name="index">index</param>
        protected override void RemoveItem(int index)
        {
            // The item is captured before removal, since the index shifts afterwards.
            var item = this.Items[index];
            item.VariationOf = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Sets the given <see cref="Attribute"/> to this collection.
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="item">item</param>
        protected override void SetItem(int index, Attribute item)
        {
            // The replaced variation is unlinked before the new one is linked.
            var oldItem = this.Items[index];
            oldItem.VariationOf = null;

            base.SetItem(index, item);
            item.VariationOf = _attribute;
        }

        /// <summary>
        /// Ordinal, case-sensitive name match; returns the first match, or null when there is none.
        /// </summary>
        public Attribute Find(string name)
        {
            return this.Items.FirstOrDefault(variation => name == variation.Name);
        }
    }
}
