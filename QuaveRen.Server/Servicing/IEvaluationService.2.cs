/*
 * Contract for evaluating an Expression, with an overload that takes a fallback value.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Servicing
{
    public interface IEvaluationService
    {
        object Evaluate(Expression expression);

        object Evaluate(Expression expression, object defaultValue);
    }
}
