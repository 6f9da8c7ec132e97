/*
 * Reads and writes the SemanticQuery element, which holds hierarchies, measure groups, calculated
 * attributes, parameters and a drillthrough flag. It is a Surrogate<SemanticModel> registered in
 * SemanticModelSerializationManager under both its element name and the SemanticQuery type, which
 * is how SemanticQuerySerializationManager finds it. Child collections are delegated to surrogates
 * found by element name when reading and by runtime type when writing.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SemanticQuerySurrogate : Surrogate<SemanticModel>
	{
		#region Constant
		private const string SemanticQueryElement = "SemanticQuery";
		private const string HierarchiesElement = "Hierarchies";
		private const string MeasureGroupsElement = "MeasureGroups";
		private const string CalculatedAttributesElement = "CalculatedAttributes";
		private const string ParametersElement = "Parameters";
		private const string EnableDrillthroughProperty = "EnableDrillthrough";
		#endregion

		public SemanticQuerySurrogate(SerializationManager<SemanticModel> serializationManager) : 
			base(serializationManager) {}

		protected internal override Type ObjectType
		{
			get { return typeof(SemanticQuery); }
		}

		protected internal override string ElementName
		{
			get { return SemanticQueryElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}
		
		public override object Read(LancerXmlReader reader)
		{
			if (reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				var query = new SemanticQuery();

				// Clearing first makes the list hold only the declarations found on this element,
				// whatever the new query started with.
				query.XmlNamespaces.Clear();

				// Namespace declarations are kept; any other attribute is traced and ignored,
				// since this element defines no attributes of its own.
				while (reader.MoveToNextAttribute())
				{
					if (reader.IsCurrentNodeNamespaceAttribute)
						query.XmlNamespaces.Add(reader.ReadNamespace());
					else
						DiagContext.SemanticModeling.TraceError("Unrecognized attribite into the processing element: {0}.", this.ElementName);
				}

				// Children may come in any order; a repeated collection element appends to what
				// was already read.
				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case HierarchiesElement:
						{
							var surr = this.SerializationManager.GetSurrogate(HierarchiesElement);
							var hierarchies = (IEnumerable<Hierarchy>) surr.Read(reader);
							query.Hierarchies.AddRange(hierarchies);
							break;
						}
						case MeasureGroupsElement:
						{
							var surr = this.SerializationManager.GetSurrogate(MeasureGroupsElement);
							var measureGroups = (IEnumerable<MeasureGroup>) surr.Read(reader);
							query.MeasureGroups.AddRange(measureGroups);
							break;
						}
						case CalculatedAttributesElement:
						{
							var surr = this.SerializationManager.GetSurrogate(CalculatedAttributesElement);
							var calculatedAttributes = (IEnumerable<Expression>) surr.Read(reader);
							query.CalculatedAttributes.AddRange(calculatedAttributes);
							break;
						}
						case ParametersElement:
						{
							var surr = this.SerializationManager.GetSurrogate(ParametersElement);
							var parameters = (IEnumerable<Parameter>)surr.Read(reader);
							query.Parameters.AddRange(parameters);
							break;
						}
						case EnableDrillthroughProperty:
							query.EnableDrillthrough = reader.ReadBooleanElementWithDefault(this.XmlNamespace, EnableDrillthroughProperty);
							break;
						default:
							// Unknown children are traced and skipped so the rest of the query
							// still loads.
							DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, this.ElementName);
							reader.Skip();
							break;
					}
				}

				reader.ReadEndElement();
				return query;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			SemanticQuery query = (SemanticQuery)obj;
			// Unlike the model element, no ID attribute is written here, only the namespace
			// declarations.
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);
			foreach (var ns in query.XmlNamespaces)
			{
				writer.WriteNamespace(ns);
			}

			{
				// Written in a fixed order (hierarchies, measure groups, calculated attributes,
				// parameters, then the flag); the reader accepts any order, so this only shapes
				// the output.
				var surr = this.SerializationManager.GetSurrogate(query.Hierarchies.GetType());
				surr.Write(query.Hierarchies, writer);
				surr = this.SerializationManager.GetSurrogate(query.MeasureGroups.GetType());
				surr.Write(query.MeasureGroups, writer);
				surr = this.SerializationManager.GetSurrogate(query.CalculatedAttributes.GetType());
				surr.Write(query.CalculatedAttributes, writer);
				surr = this.SerializationManager.GetSurrogate(query.Parameters.GetType());
				surr.Write(query.Parameters, writer);
				writer.WriteElementIfNotDefault(this.XmlNamespace, EnableDrillthroughProperty, query.EnableDrillthrough);
			}
			writer.WriteEndElement();
		}
	}
}
