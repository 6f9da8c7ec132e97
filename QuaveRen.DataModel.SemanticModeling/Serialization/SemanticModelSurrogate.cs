/*
 * Reads and writes the root SemanticModel element. Reading takes the ID attribute and namespace
 * declarations from the start tag, then walks child elements in any order, handing Entities,
 * Perspectives and CustomProperties to surrogates found by element name, and the data source view
 * to a provider-specific reader resolved through the manager. Writing emits the same parts in a
 * fixed order, finding collection surrogates by their runtime type. The data source view steps
 * cast the manager to SemanticModelSerializationManager, so they need that manager.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SemanticModelSurrogate : Surrogate<SemanticModel>
	{
		#region Constant
		private const string SemanticModelElement = "SemanticModel";
		private const string IdProperty = "ID";
		private const string DescriptionProperty = "Description";
		private const string EntitiesElement = "Entities";
		private const string PerspectivesElement = "Perspectives";
		private const string VersionProperty = "Version";
		private const string CultureProperty = "Culture";
		private const string DataSourceViewElement = "DataSourceView";
		private const string DataSourceViewProviderAttribute = "Provider";
		private const string CustomPropertiesElement = "CustomProperties";
		#endregion

		public SemanticModelSurrogate(SerializationManager<SemanticModel> serializationManager) : 
			base(serializationManager) {}

		protected internal override Type ObjectType
		{
			get { return typeof(SemanticModel); }
		}

		protected internal override string ElementName
		{
			get { return SemanticModelElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// When ReadStartElement reports false, nothing is built and null goes back to the
			// caller.
			if(reader.ReadStartElement(this.XmlNamespace, this.ElementName))
			{
				var model = new SemanticModel();
				
				// Namespace declarations are kept on the model so Write can emit them again; any
				// other unknown attribute is only traced.
				while (reader.MoveToNextAttribute())
				{
					if(reader.IsCurrentNodeNamespaceAttribute)
						model.XmlNamespaces.Add(reader.ReadNamespace());
					else
						switch (reader.CurrentNodeName)
						{
                            case IdProperty:
                                // Read with the reader's Guid helper that pairs with
                                // WriteGuidStartsWithGAttribute in Write, so the two must change
                                // together.
                                model.Id = reader.ReadGuidStartsWithGValue(this.XmlNamespace);
                                break;
							default:
								DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, this.ElementName);
								break;
						}
				}
				
				
				// Children are matched by name, so their order in the file does not matter; a
				// repeated collection element appends its items to those already read.
				while(reader.MoveToNextDescendant())
				{
					switch(reader.CurrentNodeName)
					{
							// simple string property
						case DescriptionProperty:
							model.Description = reader.ReadStringElement(this.XmlNamespace, DescriptionProperty);
							break;
						case VersionProperty:
							model.Version = reader.ReadStringElement(this.XmlNamespace, VersionProperty);
							break;
						case CultureProperty:
							model.Culture = reader.ReadCultureInfoElement(this.XmlNamespace, CultureProperty);
							break;
						case EntitiesElement:
						{
							// Looked up by element name; the cast assumes the surrogate returns an
							// enumerable of the matching item type.
							var surr = this.SerializationManager.GetSurrogate(EntitiesElement);
							model.Entities.AddRange((IEnumerable<Entity>) surr.Read(reader));
							break;
						}
						case PerspectivesElement:
						{
							var surr = this.SerializationManager.GetSurrogate(PerspectivesElement);
							model.Perspectives.AddRange((IEnumerable<Perspective>) surr.Read(reader));
							break;
						}
						case DataSourceViewElement:
						{
							// The Provider attribute is read before the element body because it
							// decides which reader parses that body.
							var provider = reader.ReadStringAttribute(this.XmlNamespace, DataSourceViewProviderAttribute);
							var dsvSerializer = ((SemanticModelSerializationManager)this.SerializationManager).ResolveDataSourceViewReader(provider);
							// With no reader for the provider, the whole element is skipped and
							// DataSourceView is never assigned.
							if(dsvSerializer != null)
								model.DataSourceView = dsvSerializer.Read(reader);
							else
								reader.Skip();
							break;
						}
						case CustomPropertiesElement:
						{
							var surr = this.SerializationManager.GetSurrogate(CustomPropertiesElement);
							model.CustomProperties.AddRange((IEnumerable<CustomProperty>) surr.Read(reader));
							break;
						}
						default:
							// Unknown children are traced and skipped, so a file with extra
							// content still loads.
							DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, this.ElementName);
							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();
				return model;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			SemanticModel model = (SemanticModel)obj;
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);
			// The ID and namespaces go first because attributes belong to the start tag and must
			// precede any child element.
			writer.WriteGuidStartsWithGAttribute(this.XmlNamespace, IdProperty, model.Id);
			foreach (var ns in model.XmlNamespaces)
			{
				writer.WriteNamespace(ns);
			}
			writer.WriteElementIfNotDefault(this.XmlNamespace, DescriptionProperty, model.Description);
			writer.WriteElementIfNotDefault(this.XmlNamespace, VersionProperty, model.Version);
			writer.WriteElementIfNotDefault(this.XmlNamespace, CultureProperty, model.Culture);
			{
				// Found by the collection's runtime type, so each collection class needs a
				// registration by type in the manager.
				var surr = this.SerializationManager.GetSurrogate(model.Entities.GetType());
				surr.Write(model.Entities, writer);
				surr = this.SerializationManager.GetSurrogate(model.Perspectives.GetType());
				surr.Write(model.Perspectives, writer);
				// A model without a data source view writes no data source view element.
				if(model.DataSourceView != null)
				{
					// If no writer is resolved for the provider, the view is left out, and reading
					// the file back gives a model without one.
					var provider = model.DataSourceView.Provider;
					var dsvSerializer = ((SemanticModelSerializationManager) this.SerializationManager).ResolveDataSourceViewWriter(provider);
					if(dsvSerializer != null)
						dsvSerializer.Write(model.DataSourceView, writer);
				}
				surr = this.SerializationManager.GetSurrogate(model.CustomProperties.GetType());
				surr.Write(model.CustomProperties, writer);
				writer.WriteEndElement();
			}
		}
	}
}
