/*
 * An expression node whose clone shares the original's Expression reference.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	public class NullNode : ExpressionNode
	{
		public override object Clone()
		{
			return new NullNode() { Expression = this.Expression };
		}
	}
}
