using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Provides a collection which has strict item type.
    /// </summary>
    /// <remarks>
    /// Provides <see cref="BindableItem"/> binding mechanism by setting item property that has a reference to the binding item.
    /// </remarks>
    public sealed class FieldCollection : BindableItemCollection<Field>
    {
        private readonly Entity _entity;

        /// <summary>
        /// The two callbacks go to the base collection, which is how Entity hears about every
        /// insert and removal.
        /// </summary>
        internal FieldCollection(Entity entity, Action<Field> onInserted, Action<Field> onRemoved)
            : base(onInserted, onRemoved)
        {
            if (entity == null) throw new ArgumentNullException("entity");

            _entity = entity;
        }

        /// <summary>
        /// Sets the item's entity property.
        /// </summary>
        /// <param name="item">An inserted item.</param>
        protected override void OnItemInserted(Field item)
        {
            // The field's entity is set before the base hook runs the Entity callback, so the
            // callback sees the field already owned.
            item.Entity = _entity;

            base.OnItemInserted(item);
        }

        /// <summary>
        /// Sets the item's entity property to null when an item was removed from the collection.
        /// </summary>
        /// <param name="item">An item which was removed.</param>
        protected override void OnItemRemoved(Field item)
        {
            // The field is detached before the base hook, so Entity's removal callback sees it
            // with no owner.
            item.Entity = null;

            base.OnItemRemoved(item);
        }
    }
}
