using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// A RolePathItem is written as a single RoleID element holding the role's G-prefixed guid; the
	/// role itself is resolved by id when it is first read.
	/// </summary>
	internal class RolePathItemSurrogate : Surrogate<SemanticModel>
	{
		private const string RoleIdProperty = "RoleID";

		#region Constructors

		public RolePathItemSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(RolePathItem); }
		}

		protected internal override string ElementName
		{
			get { return RoleIdProperty; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
			{
				return new RolePathItem
				{
					RoleId = reader.ReadGuidStartsWithGElement(XmlNamespace, RoleIdProperty)
				};
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var rolePathItem = (RolePathItem)obj;
			writer.WriteGuidStartsWithGElement(XmlNamespace, RoleIdProperty, rolePathItem.RoleId);
		}
	}
}
