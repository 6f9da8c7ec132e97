/*
 * Maps a TableBinding to an element named after the BindingType.Table enum member. The table name
 * is carried as a Name attribute, and the element has no child content.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class TableBindingSurrogate : Surrogate<SemanticModel>
	{
		private const string NameProperty = "Name";

		public TableBindingSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(TableBinding); }
		}

		protected internal override string ElementName
		{
			get { return BindingType.Table.ToString(); }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion

		/// <summary>
		/// Returns null unless the reader is on that element in the model namespace. Reading the
		/// name depends on attribute order, because one attribute is stepped over before the value
		/// is taken. Skip then moves the reader past the whole element.
		/// </summary>
		public override object Read(LancerXmlReader reader)
		{
			if (reader.CurrentNodeName == this.ElementName && reader.CheckCurrentNodeNamespace(this.XmlNamespace))
			{
				TableBinding tableBinding = new TableBinding();
				reader.MoveToNextAttribute(); //Skip XsiNamespace[type]
				tableBinding.Name = reader.ReadStringValue(this.XmlNamespace);
				reader.Skip();
				return tableBinding;
			}

			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			TableBinding tableBinding = (TableBinding)obj;
			writer.WriteStartElement(this.XmlNamespace, this.ElementName);
			writer.WriteAttribute(this.XmlNamespace, NameProperty, tableBinding.Name);
			writer.WriteEndElement();
		}
	}
}
