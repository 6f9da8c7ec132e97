/*
 * Reads and writes ValidValues as a ValidValues element holding either a LookupReference or a
 * ParameterValues list. Both children are delegated to surrogates the serialization manager finds
 * by type. When writing, the lookup reference wins: values are written only when no reference is
 * set. An object with neither produces an empty element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class ValidValuesSurrogate : Surrogate<SemanticModel>
	{
		private const string ValidValuesElement = "ValidValues";
		private const string ReferenceProperty = "LookupReference";
		private const string ParameterValuesProperty = "ParameterValues";

		public ValidValuesSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(ValidValues); }
		}

		protected internal override string ElementName
		{
			get { return ValidValuesElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null when the reader is not on a ValidValues start element, and unknown children
		/// are traced and skipped. If both children appear in the input, both are loaded, even
		/// though Write never emits both.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				ValidValues validValues = new ValidValues();

				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case ReferenceProperty:
							{
								Surrogate<SemanticModel> surrogate = this.SerializationManager.GetSurrogate(typeof(LookupReference));
								validValues.LookupReference = (LookupReference)surrogate.Read(reader);
								// Links the freshly read reference back to the ValidValues that
								// owns it.
								validValues.LookupReference.ParentValidValues = validValues;
							}
							break;

						case ParameterValuesProperty:
							{
								Surrogate<SemanticModel> surrogate = this.SerializationManager.GetSurrogate(typeof(ParameterValueCollection));
								// A new collection is created for each ParameterValues element. A
								// repeated element therefore replaces the earlier values instead
								// of adding to them.
								validValues.Values = new ParameterValueCollection();
								validValues.Values.AddRange((IEnumerable<ParameterValue>)surrogate.Read(reader));
							}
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

				return validValues;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			ValidValues validValues = (ValidValues)obj;
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);
			
			if (validValues.LookupReference != null)
			{
				Surrogate<SemanticModel> surrogate = this.SerializationManager.GetSurrogate(validValues.LookupReference.GetType());
				surrogate.Write(validValues.LookupReference, writer);
			}
			else if (validValues.Values != null)
			{
				Surrogate<SemanticModel> surrogate = this.SerializationManager.GetSurrogate(validValues.Values.GetType());
				surrogate.Write(validValues.Values, writer);
			}

			writer.WriteEndElement();
		}
	}
}
