/*
 * Maps a Recursion to a Recursion element whose Recursive and IncludeSelf children are boolean
 * elements. Read dispatches the children by name and traces and skips unknown ones. A flag absent
 * from the XML keeps the value a new Recursion has.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Reads and writes the Recursion element of a role with its two flags; a false flag is left
	/// out.
	/// </summary>
	internal class RecursionSurrogate : Surrogate<SemanticModel>
	{
		private const string RecursionElement = "Recursion";
		private const string RecursiveProperty = "Recursive";
		private const string IncludeSelfProperty = "IncludeSelf";

		public RecursionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(Recursion); }
		}

		protected internal override string ElementName
		{
			get { return RecursionElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Null is returned when the reader is not at a Recursion start element in this
			// namespace.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var recursion = new Recursion();

				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case RecursiveProperty:
							// A repeated flag element overwrites the earlier reading.
							recursion.Recursive = reader.ReadBooleanElementWithDefault(XmlNamespace, RecursiveProperty);
							break;
						case IncludeSelfProperty:
							recursion.IncludeSelf = reader.ReadBooleanElementWithDefault(XmlNamespace, IncludeSelfProperty);
							break;
						default:
							DiagContext.SemanticModeling.TraceError(
								"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return recursion;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var recursion = (Recursion)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// When both flags are at their default the result is an empty Recursion element, which
			// Read still turns into a Recursion object rather than null. RoleSurrogate writes
			// nothing at all for a null Recursion.
			writer.WriteElementIfNotDefault(XmlNamespace, RecursiveProperty, recursion.Recursive);
			writer.WriteElementIfNotDefault(XmlNamespace, IncludeSelfProperty, recursion.IncludeSelf);
			writer.WriteEndElement();
		}
	}
}
