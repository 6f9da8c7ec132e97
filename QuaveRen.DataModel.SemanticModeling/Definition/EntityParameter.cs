using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a parameter expression that requires a value prior to evaluating an entity's property expression.
	/// </summary>
	public class EntityParameter : IdentifiableItem
	{
		/// <summary>
		/// Initializes a new instance of <see cref="EntityParameter"/>.
		/// </summary>
		public EntityParameter()
		{
		}

#region Properties

		/// <summary>
		/// Gets the semantic model item that owns the entity parameter.
		/// </summary>
		/// <value>
		/// A <see cref="SemanticModel"/> that represents the semantic model item that owns the entity parameter.
		/// </value>
		public override SemanticModel SemanticModel
		{
			// The model is reached only through the parent entity; with no parent the parameter
			// reports no model.
			get
			{
				if (ParentEntity == null)
				{
					return null;
				}

				return ParentEntity.SemanticModel;
			}

			internal set
			{
				// The model always comes from ParentEntity, so it cannot be assigned directly and
				// the setter throws.
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// No code shown here sets this, since EntityParameterCollection does not parent its items.
		/// </summary>
		internal Entity ParentEntity { get; set; }

		/// <summary>
		/// Gets or sets the name of the entity parameter.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the data type of entity parameter.
		/// </summary>
		/// <value>
		/// A <see cref="DataType"/> value that represents the data type of the entity parameter.
		/// </value>
		public DataType Type { get; set; }

		/// <summary>
		/// Gets or sets the expression that represents the actual value of the entity parameter.
		/// </summary>
		/// <value>
		/// An <see cref="Expression"/> that represents the expression that represents the actual value of the entity parameter.
		/// </value>
		public Expression Value { get; set; }

		/// <summary>
		/// Gets or sets the entity parameter prompt.
		/// </summary>
		/// <value>
		/// A <see cref="String"/> that represents the entity parameter prompt.
		/// </value>
		/// <remarks>
		/// The prompt can be used by clients to prompt entity users for parameter values.
		/// </remarks>
		public string Prompt { get; set; }

		/// <summary>
		/// Gets or sets the default value for the entity parameter, if not explicitly set.
		/// </summary>
		/// <value>
		/// An <see cref="Expression"/> that represents the default value for the entity parameter, if not explicitly set.
		/// </value>
		public Expression DefaultValue { get; set; }

		/// <summary>
		/// Gets or sets a value that specifies whether a NULL is valid for the entity parameter.
		/// </summary>
		/// <value>
		/// <c>True</c> if a NULL is valid for the entity parameter; otherwise, <c>false</c>.
		/// </value>
		public bool? AllowNull { get; set; }

		/// <summary>
		/// Gets or sets the valid values for the entity parameter.
		/// </summary>
		/// <value>
		/// A <see cref="ValidValues"/> that represents the valid values for the entity parameter.
		/// </value>
		/// <remarks>
		/// This property can be used to get the entity parameter valid values from a semantic query ("Entity.Expression : ValidValues").
		/// </remarks>
		public ValidValues ValidValues { get; set; }

#endregion

	}
}
