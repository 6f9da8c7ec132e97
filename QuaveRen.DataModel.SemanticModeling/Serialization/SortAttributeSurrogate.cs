/*
 * Maps a SortAttribute to and from a SortAttribute element in the semantic model namespace.
 * Reading walks the child elements. An AttributeReference child goes to the surrogate the
 * serialization manager registers under that element name, and SortDirection is read as an enum.
 * Writing picks the reference's surrogate by its runtime type instead, so both directions rely on
 * the manager holding a matching surrogate.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal sealed class SortAttributeSurrogate : Surrogate<SemanticModel>
	{
		private const string SortAttributeElement = "SortAttribute";
		private const string AttributeReferenceElement = "AttributeReference";
		private const string SortDirectionProperty = "SortDirection";

		public SortAttributeSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SortAttribute); }
		}

		protected internal override string ElementName
		{
			get { return SortAttributeElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null without building anything when the reader is not on this element. Children
		/// may come in any order, and a repeated child overwrites the earlier value. Unknown
		/// children are traced as errors and skipped, so the rest of the element still loads.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				SortAttribute sortAttribute = new SortAttribute();
				while (reader.MoveToNextDescendant())
				{
					Surrogate<SemanticModel> surrogate;

					switch (reader.CurrentNodeName)
					{
						case AttributeReferenceElement:
							surrogate = this.SerializationManager.GetSurrogate(AttributeReferenceElement);
							sortAttribute.AttributeReference = (AttributeReference)surrogate.Read(reader);
							break;

						case SortDirectionProperty:
							sortAttribute.SortDirection = reader.ReadEnumElement<SortDirection>(this.XmlNamespace, SortDirectionProperty);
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

				return sortAttribute;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			SortAttribute sortAttribute = (SortAttribute)obj;

			writer.WriteStartElement(this.XmlNamespace, this.ElementName);

			Surrogate<SemanticModel> surrogate = this.SerializationManager.GetSurrogate(sortAttribute.AttributeReference.GetType());
			surrogate.Write(sortAttribute.AttributeReference, writer);
			
			// SortDirection is left out when it holds its default value. On reading, a missing
			// SortDirection element leaves whatever value a new SortAttribute starts with.
			writer.WriteElementIfNotDefault(this.XmlNamespace, SortDirectionProperty, sortAttribute.SortDirection);

			writer.WriteEndElement();
		}
	}
}
