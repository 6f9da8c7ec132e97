using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Reads and writes a ParameterValueCollection as a ParameterValues element holding
	/// ParameterValue items, the name ValidValuesSurrogate reads.
	/// </summary>
	internal class ParameterValueCollectionSurrogate : CollectionSurrogate<SemanticModel, ParameterValue>
	{
		private const string ParameterValuesElement = "ParameterValues";

		#region Constructors

		public ParameterValueCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(ParameterValueCollection); }
		}

		protected internal override string ElementName
		{
			get { return ParameterValuesElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}
	}
}
