/*
 * Reads and writes a ColumnBinding as an empty "Column" element whose single XML attribute holds
 * the column name. For example, a binding named X is written as a Column element with Name set to
 * X. Read takes that value back from the element's first XML attribute.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class ColumnBindingSurrogate : Surrogate<SemanticModel>
    {
        private const string NameProperty = "Name";

        public ColumnBindingSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(ColumnBinding); }
        }

        protected internal override string ElementName
        {
            // Gives "Column", the enum member's name, which is the element name AttributeSurrogate
            // dispatches on.
            get { return BindingType.Column.ToString(); }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }

        public override object Read(LancerXmlReader reader)
        {
            // Matches the current element by name and namespace directly instead of calling
            // ReadStartElement, because the whole element is consumed below with Skip.
            if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
            {
                ColumnBinding columnBinding = new ColumnBinding();
                // Moves to the first XML attribute and takes its value as the name without
                // checking the attribute's name.
                reader.MoveToNextAttribute();
                columnBinding.Name = reader.ReadStringValue(XmlNamespace);
                // Skips past the rest of the element, so the reader ends after "Column" as callers
                // expect.
                reader.Skip();
                return columnBinding;
            }
            else
            {
                return null;
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            ColumnBinding columnBinding = (ColumnBinding)obj;

            writer.WriteStartElement(XmlNamespace, ElementName);
            // Only the name is written, which leaves an empty element.
            writer.WriteAttribute(XmlNamespace, NameProperty, columnBinding.Name);
            writer.WriteEndElement();
        }
    }
}
