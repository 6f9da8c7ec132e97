using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Evaluation service interface
    /// </summary>
    public interface IEvaluationService
    {
        /// <summary>
        /// Evaluates the expression
        /// </summary>
        object Evaluate(QuaveRen.DataModel.SemanticModeling.Definition.Expression expression);
        /// <summary>
        /// Evaluates the expression with the default value
        /// </summary>
        object Evaluate(QuaveRen.DataModel.SemanticModeling.Definition.Expression expression, object defaultValue);
    }

}
