/*
 * Converts a MeasureGroup to and from a MeasureGroup element. The element holds an optional
 * BaseEntity wrapper around an EntityID Guid, then a Measures and a SubtotalSets child. The two
 * collections are not handled here: Read looks up a surrogate by element name and adds what it
 * returns to the group's own collections, and Write looks one up by each collection's runtime
 * type. Unknown children are traced and skipped. Read always returns a MeasureGroup, which is
 * empty if ReadStartElement does not enter the element.
 */
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class MeasureGroupSurrogate : Surrogate<SemanticModel>
    {
        #region Constants

        private const string MeasureGroupElement = "MeasureGroup";

        private const string BaseEntityProperty = "BaseEntity";

        private const string EntityIdProperty = "EntityID";

        private const string MeasuresElement = "Measures";

        private const string SubtotalSetsElement = "SubtotalSets";

        #endregion

        #region Constructor

        public MeasureGroupSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(MeasureGroup);

        protected internal override string ElementName => MeasureGroupElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        public override object Read(LancerXmlReader reader)
        {
            // The group is created before ReadStartElement, so a false return still yields an
            // empty MeasureGroup rather than null.
            var result = new MeasureGroup();

            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                Surrogate<SemanticModel> measuresSurrogate;
                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case BaseEntityProperty:
                            // The steps assume BaseEntity holds just the one EntityID child. They
                            // enter BaseEntity, move to EntityID and read its G-prefixed Guid,
                            // move on, then close BaseEntity.
                            reader.ReadStartElement(XmlNamespace, BaseEntityProperty);
                            reader.MoveToNextDescendant();
                            result.BaseEntityId = reader.ReadGuidStartsWithGElement(XmlNamespace, EntityIdProperty);
                            reader.MoveToNextDescendant();
                            reader.ReadEndElement();
                            break;
                        case MeasuresElement:
                            // The surrogate registered under "Measures" reads the whole child
                            // element; its result is cast to IEnumerable<Expression> and added to
                            // the group's Measures.
                            measuresSurrogate = SerializationManager.GetSurrogate(MeasuresElement);
                            result.Measures.AddRange((IEnumerable<Expression>)measuresSurrogate.Read(reader));
                            break;
                        case SubtotalSetsElement:
                            // Same pattern for subtotal sets, with the result cast to
                            // IEnumerable<SubtotalSet>.
                            measuresSurrogate = SerializationManager.GetSurrogate(SubtotalSetsElement);
                            result.SubtotalSets.AddRange((IEnumerable<SubtotalSet>)measuresSurrogate.Read(reader));
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError(
                                $"Unrecognized element: {reader.CurrentNodeName} into the processing element: {ElementName}.");
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();
            }

            return result;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var group = (MeasureGroup) obj;

            writer.WriteStartElement(XmlNamespace, ElementName);

            // BaseEntity is written only when the BaseEntity object is set, but the ID written is
            // BaseEntityId; without it the wrapper is omitted and Read leaves BaseEntityId unset.
            if (group.BaseEntity != null)
            {
                writer.WriteStartElement(XmlNamespace, BaseEntityProperty);
                writer.WriteGuidStartsWithGElement(XmlNamespace, EntityIdProperty, group.BaseEntityId);
                writer.WriteEndElement();
            }            

            // Measures and then SubtotalSets are always handed to surrogates chosen by their
            // collection's runtime type; Read accepts the two children in either order.
            var serializer = SerializationManager.GetSurrogate(group.Measures.GetType());
            serializer.Write(group.Measures, writer);

            serializer = SerializationManager.GetSurrogate(group.SubtotalSets.GetType());
            serializer.Write(group.SubtotalSets, writer);

            writer.WriteEndElement();
        }

        #endregion
    }
}
