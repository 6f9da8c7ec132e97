/*
 * Reads and writes a SubtotalSet as a SubtotalSet element holding a SubtotalGroupings list and a
 * SubtotalMeasureGroups list. Each list is handled by a collection surrogate from the
 * serialization manager, looked up by element name when reading and by the collection's runtime
 * type when writing. Read results are appended to the set's existing Groupings and Measures
 * collections rather than replacing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SubtotalSetSurrogate : Surrogate<SemanticModel>
	{
		private const string SubtotalSetElement = "SubtotalSet";
		private const string SubtotalGroupingsProperty = "SubtotalGroupings";
		private const string SubtotalMeasureGroupsProperty = "SubtotalMeasureGroups";

		public SubtotalSetSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SubtotalSet); }
		}

		protected internal override string ElementName
		{
			get { return SubtotalSetElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null when the reader is not on a SubtotalSet start element, and unknown children
		/// are traced and skipped. If a list element appears twice, both readings are appended, so
		/// the items accumulate.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				SubtotalSet subtotalSet = new SubtotalSet();

				while (reader.MoveToNextDescendant())
				{
					Surrogate<SemanticModel> surrogate;
					switch (reader.CurrentNodeName)
					{
						case SubtotalGroupingsProperty:
							surrogate = this.SerializationManager.GetSurrogate(SubtotalGroupingsProperty);
							// The cast requires the collection surrogate's Read to return a
							// sequence of SubtotalSetGroupingItem.
							subtotalSet.Groupings.AddRange((IEnumerable<SubtotalSetGroupingItem>)surrogate.Read(reader));
							break;

						case SubtotalMeasureGroupsProperty:
							surrogate = this.SerializationManager.GetSurrogate(SubtotalMeasureGroupsProperty);
							subtotalSet.Measures.AddRange((IEnumerable<SubtotalSetMeasureItem>)surrogate.Read(reader));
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

				return subtotalSet;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			SubtotalSet subtotalSet = (SubtotalSet)obj;

			// Both collections are always handed to their surrogates, groupings before measures.
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);

			Surrogate<SemanticModel> surrogate;
			surrogate = this.SerializationManager.GetSurrogate(subtotalSet.Groupings.GetType());
			surrogate.Write(subtotalSet.Groupings, writer);

			surrogate = this.SerializationManager.GetSurrogate(subtotalSet.Measures.GetType());
			surrogate.Write(subtotalSet.Measures, writer);
			
			writer.WriteEndElement();
		}
	}
}
