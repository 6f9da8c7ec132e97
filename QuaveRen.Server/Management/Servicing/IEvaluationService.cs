using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Servicing
{
    /// <summary>
    /// Evaluates the expression using the available services.
    /// </summary>
    internal interface IEvaluationService
    {
        /// <summary>
        /// Evaluates the expression.
        /// </summary>
        object Evaluate(Expression expression);

        /// <summary>
        /// Evaluates the expression.
        /// </summary>
        object Evaluate(Expression expression, object defaultValue);
    }
}
