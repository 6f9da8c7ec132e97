using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents base class for fields of an entity.
	/// </summary>
	public abstract class Field : BindableItem
	{
		/// <summary>
		/// Set by the owning collection; null while the field belongs to no entity.
		/// </summary>
		private Entity _entity;

		/// <summary>
		/// Initializes a new instance of the <see cref="Field"/> class.
		/// </summary>
		protected Field()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Field"/> class with the specified name.
		/// </summary>
		/// <param name="name">The name of the field.</param>
		protected Field(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Gets the <see cref="Entity"/> that contains this field.
		/// </summary>
		public virtual Entity Entity { get { return _entity; } internal set { _entity = value; } }

		/// <summary>
		/// Gets the <see cref="SemanticModel"/> for this instance.
		/// </summary>
		public override SemanticModel SemanticModel
		{
			get
			{
				// A field with no entity belongs to no model, so null is returned instead of
				// throwing.
				var entity = Entity;
				return entity == null ? null : entity.SemanticModel;
			}
			// The model always comes from the entity and cannot be set directly.
			internal set { throw new NotSupportedException(); }
		}
	}
}
