using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Defines a node of an expression tree.
	/// which represents a referenece to the <see cref="Attribute"/> or <see cref="Expression"/>.
	/// </summary>
	public class AttributeReferenceNode : ExpressionNode
	{
		private Attribute _attribute;
		private Expression _calculatedAttribute;
		private Guid _attributeId;
		/// <summary>
		/// A node points either to a model attribute by id or to a calculated attribute by name;
		/// each has its own pending flag.
		/// </summary>
		private bool _resolveAttribute;
		private string _calculatedAttributeName;
		private bool _resolveCalculatedAttribute;

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeReferenceNode"/> class.
		/// </summary>
		public AttributeReferenceNode()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeReferenceNode"/> class.
		/// </summary>
		/// <param name="attribute">The <see cref="Attribute"/> which is referenced by this node.</param>
		public AttributeReferenceNode(Attribute attribute)
		{
			if (attribute == null)
			{
				throw new ArgumentNullException("attribute");
			}
			_attribute = attribute;
			// The id is stored so the node can be serialized and resolved later.
			_attributeId = _attribute.Id;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeReferenceNode"/> class.
		/// </summary>
		/// <param name="calculatedAttribute">The <see cref="Expression"/> which is referenced by this node.</param>
		public AttributeReferenceNode(Expression calculatedAttribute)
		{
			if (calculatedAttribute == null)
			{
				throw new ArgumentNullException("calculatedAttribute");
			}
			_calculatedAttribute = calculatedAttribute;
			// Calculated attributes are found by name within the query, not by id.
			_calculatedAttributeName = calculatedAttribute.Name;
		}

		/// <summary>
		/// Gets or sets the <see cref="Attribute"/> which is referenced by this node.
		/// </summary>
		public Attribute Attribute 
		{ 
			get
			{
				// A pending id is resolved through the model on read.
				ResolveAttributeReference();
				return _attribute;
			}
			set
			{
				_attribute = value;
				_resolveAttribute = false;
				if (_attribute != null)
				{
					_attributeId = _attribute.Id;
				}
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="Expression"/> which is referenced by this node.
		/// </summary>
		public Expression CalculatedAttribute
		{
			get
			{
				// A pending name is resolved through the query on read.
				ResolveExpressionReference();
				return _calculatedAttribute;
			}
			set
			{
				_calculatedAttribute = value;
				_resolveCalculatedAttribute = false;
				if (_calculatedAttribute != null)
				{
					_calculatedAttributeName = _calculatedAttribute.Name;
				}
			}
		}

		internal Guid AttributeId
		{
			get { return _attributeId; }
			set
			{
				_attributeId = value;
				// Marks the attribute for lookup by id on the next read.
				_resolveAttribute = true;
			}
		}

		internal string CalculatedAttributeName
		{
			get { return _calculatedAttributeName; }
			set
			{
				_calculatedAttributeName = value;
				// Marks the calculated attribute for lookup by name on the next read.
				_resolveCalculatedAttribute = true;
			}
		}

		/// <summary>
		/// Returns an object that is a copy of the current instance.
		/// </summary>
		/// <returns> A new object that is a copy of this instance.</returns>
		public override object Clone()
		{
			// A shallow copy: the referenced objects, pending flags and containing expression are
			// shared with the original.
			return new AttributeReferenceNode
				{
					// reference to the same objects are used to prevent recursion.
					_attribute = _attribute,
					_calculatedAttribute = _calculatedAttribute,
					_attributeId = _attributeId,
					_resolveAttribute = _resolveAttribute,
					_calculatedAttributeName = _calculatedAttributeName,
					_resolveCalculatedAttribute = _resolveCalculatedAttribute,
					Expression = this.Expression
				};
		}

		private void ResolveAttributeReference()
		{
			// The flag stays set on failure, so the lookup is retried and a warning is logged on
			// each read.
			if (_resolveAttribute)
			{
				var semanticModel = SemanticModel;
				if (semanticModel != null)
				{
					_attribute = semanticModel.FindItem<Attribute>(_attributeId);
				}
				if (_attribute == null)
				{
					Diagnostics.DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _attributeId);
					return;
				}
				_resolveAttribute = false;
			}
		}

		private void ResolveExpressionReference()
		{
			if (_resolveCalculatedAttribute)
			{
				// Calculated attributes belong to a query, so the search goes through the query
				// rather than the model.
				var semanticQuery = SemanticQuery;
				if (semanticQuery != null)
				{
					_calculatedAttribute = semanticQuery.FindCalculatedAttribute(_calculatedAttributeName);
				}
				// While there is no query or no match, the old value is kept and a warning is
				// logged.
				if (_calculatedAttribute == null)
				{
					Diagnostics.DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _calculatedAttributeName);
					return;
				}
				_resolveCalculatedAttribute = false;
			}
		}
	}
}
