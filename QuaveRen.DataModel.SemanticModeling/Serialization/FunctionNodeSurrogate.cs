/*
 * Converts a FunctionNode to and from a Function element holding a FunctionName and an Arguments
 * list of expressions, one of the node kinds ExpressionSurrogate dispatches to.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class FunctionNodeSurrogate : Surrogate<SemanticModel>
	{
		private const string FunctionElement = "Function";
		private const string FunctionNameProperty = "FunctionName";
		private const string ArgumentsElement = "Arguments";

		#region Constructors

		public FunctionNodeSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(FunctionNode); }
		}

		protected internal override string ElementName
		{
			get { return FunctionElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

		public override object Read(LancerXmlReader reader)
		{
			// Returns null when the current node is not a Function start element; no attributes
			// are read, unlike the Expression and Grouping surrogates.
			if (reader.ReadStartElement(XmlNamespace, ElementName))
			{
				var functionNode = new FunctionNode();
				while (reader.MoveToNextDescendant())
				{
					switch (reader.CurrentNodeName)
					{
						case FunctionNameProperty:
							functionNode.FunctionName = reader.ReadStringElement(XmlNamespace, FunctionNameProperty);
							break;

						case ArgumentsElement:
							// Arguments are read by the surrogate registered under the Arguments
							// name and appended, so a repeated Arguments element extends the list.
							var argumentsSurrogate = SerializationManager.GetSurrogate(ArgumentsElement);
							functionNode.Arguments.AddRange((IEnumerable<Expression>)argumentsSurrogate.Read(reader));
							break;

						default:
							SemanticModeling.Diagnostics.DiagContext.SemanticModeling.TraceError(
								@"Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
							reader.Skip();
							break;
					}
				}
				reader.ReadEndElement();
				return functionNode;
			}
			return null;
		}

		public override void Write(object obj, LancerXmlWriter writer)
		{
			var functionNode = (FunctionNode)obj;
			writer.WriteStartElement(XmlNamespace, ElementName);
			// FunctionName is always written, and the arguments surrogate is found by the runtime
			// type of the Arguments collection rather than by name as in Read.
			writer.WriteElement(XmlNamespace, FunctionNameProperty, functionNode.FunctionName);
			Surrogate<SemanticModel> argumentsSurrogate = SerializationManager.GetSurrogate(functionNode.Arguments.GetType());
			argumentsSurrogate.Write(functionNode.Arguments, writer);
			writer.WriteEndElement();
		}
	}
}
