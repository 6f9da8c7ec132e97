/*
 * Reads and writes a SortField as a SortField element whose children are FieldOrder, FieldName and
 * SortDirection. Each child is a simple value, so no nested surrogate is involved. Reading accepts
 * the children in any order and skips unknown ones after tracing an error. Writing always emits
 * all three children in a fixed order.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SortFieldSurrogate : Surrogate<SemanticModel>
	{
		private const string SortFieldElement = "SortField";
		private const string FieldOrderProperty = "FieldOrder";
		private const string FieldNameProperty = "FieldName";
		private const string SortDirectionProperty = "SortDirection";

		public SortFieldSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SortField); }
		}

		protected internal override string ElementName
		{
			get { return SortFieldElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null when the reader is not on a SortField start element in the model namespace.
		/// A child that appears twice keeps the last value read.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				SortField sortField = new SortField();

				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case FieldOrderProperty:
							// When the integer reader yields null, the order falls back to 0.
							sortField.FieldOrder = reader.ReadInt32Element(this.XmlNamespace, FieldOrderProperty) ?? 0;
							break;

						case FieldNameProperty:
							sortField.FieldName = reader.ReadStringElement(this.XmlNamespace, FieldNameProperty);
							break;

						case SortDirectionProperty:
							sortField.SortDirection = reader.ReadEnumElement<SortDirection>(this.XmlNamespace, SortDirectionProperty);
							break;

						default:
							Diagnostics.DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.",
								reader.CurrentNodeName,
								this.ElementName);

							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();

				return sortField;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			SortField sortField = (SortField)obj;

			// Unlike the SortDirection of SortAttribute, every child here is written even when it
			// holds a default value.
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);
			writer.WriteElement(this.XmlNamespace, FieldOrderProperty, (double)sortField.FieldOrder);
			writer.WriteElement(this.XmlNamespace, FieldNameProperty, sortField.FieldName);
			writer.WriteElement(this.XmlNamespace, SortDirectionProperty, (object)sortField.SortDirection);
			writer.WriteEndElement();
		}
	}
}
