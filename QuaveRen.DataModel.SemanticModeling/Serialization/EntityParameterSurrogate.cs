/*
 * Converts an EntityParameter to and from an EntityParameter element, with Name and ID as
 * attributes and child elements for Type, Value, Prompt, DefaultValue, AllowNull and ValidValues.
 * Value and DefaultValue each wrap one expression, and ValidValues is a nested element. All three
 * go through surrogates from the shared SerializationManager, looked up by the Expression or
 * ValidValues type on read and by the object's runtime type on write. Read accepts the children in
 * any order and traces and skips unknown ones. Write emits them in a fixed order and leaves out
 * null values and an empty Prompt.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class EntityParameterSurrogate : Surrogate<SemanticModel>
    {
        private const string EntityParameterElement = "EntityParameter";
        private const string NameProperty = "Name";
        private const string IdProperty = "ID";
        private const string TypeProperty = "Type";
        private const string ValueProperty = "Value";
        private const string PromptProperty = "Prompt";
        private const string DefaultValueProperty = "DefaultValue";
        private const string AllowNullProperty = "AllowNull";
        private const string ValidValuesProperty = "ValidValues";

        public EntityParameterSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(EntityParameter); } }
        protected internal override string ElementName { get { return EntityParameterElement; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }

        public override object Read(LancerXmlReader reader)
        {
            // When the start tag does not match, no parameter is built and null is returned.
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                var entityParameter = new EntityParameter();
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case NameProperty:
                            entityParameter.Name = reader.ReadStringValue(XmlNamespace);
                            break;
                        case IdProperty:
                            // The ID is parsed in the form WriteGuidStartsWithGAttribute produces
                            // in Write, so the two calls must stay paired.
                            entityParameter.Id = reader.ReadGuidStartsWithGValue(XmlNamespace);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            break;
                    }
                }

                // Each pass handles one child element and must leave the reader ready for the next
                // move; unknown children are skipped whole for that reason.
                while (reader.MoveToNextDescendant())
                {
                    Surrogate<SemanticModel> surrogate;
                    switch (reader.CurrentNodeName)
                    {
                        case TypeProperty:
                            entityParameter.Type = reader.ReadEnumElement<DataType>(XmlNamespace, TypeProperty);
                            break;
                        case ValueProperty:
                            // The wrapper is consumed and the reader moved onto the single
                            // expression inside, which the expression surrogate reads. The reader
                            // then moves on and the wrapper's end tag is consumed, mirroring
                            // Write, which puts exactly one expression inside the wrapper.
                            reader.ReadStartElement(XmlNamespace, ValueProperty);
                            reader.MoveToNextDescendant();
                            surrogate = SerializationManager.GetSurrogate(typeof(Expression));
                            entityParameter.Value = (Expression)surrogate.Read(reader);
                            reader.MoveToNextDescendant();
                            reader.ReadEndElement();
                            break;
                        case PromptProperty:
                            entityParameter.Prompt = reader.ReadStringElement(XmlNamespace, PromptProperty);
                            break;
                        case DefaultValueProperty:
                            // Same wrapper sequence as Value, filling DefaultValue instead.
                            reader.ReadStartElement(XmlNamespace, DefaultValueProperty);
                            reader.MoveToNextDescendant();
                            surrogate = SerializationManager.GetSurrogate(typeof(Expression));
                            entityParameter.DefaultValue = (Expression)surrogate.Read(reader);
                            reader.MoveToNextDescendant();
                            reader.ReadEndElement();
                            break;
                        case AllowNullProperty:
                            entityParameter.AllowNull = reader.ReadBooleanElement(XmlNamespace, AllowNullProperty);
                            break;
                        case ValidValuesProperty:
                            // ValidValues is not unwrapped here; its own surrogate reads the
                            // element.
                            surrogate = SerializationManager.GetSurrogate(typeof(ValidValues));
                            entityParameter.ValidValues = (ValidValues)surrogate.Read(reader);
                            // Set after reading, since the ValidValues surrogate builds the object
                            // without knowing which parameter owns it.
                            entityParameter.ValidValues.ParentParameter = entityParameter;
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();

                return entityParameter;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var entityParameter = (EntityParameter)obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            writer.WriteAttribute(XmlNamespace, NameProperty, entityParameter.Name);
            writer.WriteGuidStartsWithGAttribute(XmlNamespace, IdProperty, entityParameter.Id);
            // Type is written unconditionally, unlike the optional children that follow.
            writer.WriteElement(XmlNamespace, TypeProperty, entityParameter.Type);

            if (entityParameter.Value != null)
            {
                writer.WriteStartElement(XmlNamespace, ValueProperty);
                // The surrogate is chosen by the expression's runtime type here, while Read asks
                // for the one registered for Expression.
                var surrogate = SerializationManager.GetSurrogate(entityParameter.Value.GetType());
                surrogate.Write(entityParameter.Value, writer);
                writer.WriteEndElement();
            }

            // Null and empty prompts both produce no Prompt element, so Read leaves Prompt
            // untouched for either.
            if (!string.IsNullOrEmpty(entityParameter.Prompt))
            {
                writer.WriteElement(XmlNamespace, PromptProperty, entityParameter.Prompt);
            }

            if (entityParameter.DefaultValue != null)
            {
                writer.WriteStartElement(XmlNamespace, DefaultValueProperty);
                var surrogate = SerializationManager.GetSurrogate(entityParameter.DefaultValue.GetType());
                surrogate.Write(entityParameter.DefaultValue, writer);
                writer.WriteEndElement();
            }

            // A null AllowNull writes no element at all, keeping it distinct from an explicit
            // false.
            if (entityParameter.AllowNull != null)
            {
                writer.WriteElement(XmlNamespace, AllowNullProperty, entityParameter.AllowNull.Value);
            }

            if (entityParameter.ValidValues != null)
            {
                // Unlike Value and DefaultValue, no wrapper is written; the ValidValues surrogate
                // writes its own element.
                var surrogate = SerializationManager.GetSurrogate(entityParameter.ValidValues.GetType());
                surrogate.Write(entityParameter.ValidValues, writer);
            }

            writer.WriteEndElement();
        }
    }
}
