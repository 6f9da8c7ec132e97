using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a collection of entities.
	/// </summary>
	public class EntityCollection : BindableItemCollection<Entity>
	{
		private readonly SemanticModel _semanticModel;

        /// <summary>
        /// The model is required because each inserted entity takes it as its SemanticModel.
        /// </summary>
        internal EntityCollection(SemanticModel semanticModel)
        {
            if (semanticModel == null) throw new ArgumentNullException("semanticModel");

            _semanticModel = semanticModel;
        }

        /// <summary>
        /// Sets the entity's <see cref="SemanticModel"/> property.
        /// </summary>
        /// <param name="item">An inserted item.</param>
        protected override void OnItemInserted(Entity item)
        {
            // The model is assigned before the base hook runs, so any base behaviour already sees
            // the entity attached.
            item.SemanticModel = _semanticModel;

            base.OnItemInserted(item);
        }

        /// <summary>
        /// Sets the entity's <see cref="SemanticModel"/> property to null when an item was removed from the collection.
        /// </summary>
        /// <param name="item">An item which was removed.</param>
        protected override void OnItemRemoved(Entity item)
        {
            // The entity is detached from the model before the base hook, mirroring the insert
            // order.
            item.SemanticModel = null;

            base.OnItemRemoved(item);
        }
    }
}
