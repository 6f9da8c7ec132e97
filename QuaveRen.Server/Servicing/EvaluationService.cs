/*
 * Turns expression trees into plain values by handing each expression to the first of an ordered
 * list of small evaluators that accepts its root node. The evaluators cover null, literal,
 * user-value and cast nodes. Function evaluators hold the service itself and evaluate their first
 * argument through it, so nested expressions recurse through the same dispatch. Failures inside an
 * evaluator are wrapped in EvaluationException, which the overload with a default value turns into
 * that default. An expression that no evaluator accepts throws NotSupportedException instead.
 */
namespace QuaveRen.Server.Servicing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using QuaveRen.DataModel.SemanticModeling.Definition;
    using QuaveRen.Server.Security;

    public sealed class EvaluationService : IEvaluationService
    {
        private readonly List<Evaluator> _evaluators = new List<Evaluator>();

        internal class EvaluationException : Exception
        {
            public EvaluationException(string message, Exception exception)
                : base(message, exception)
            {
            }
        }

        public EvaluationService(Func<UserContext> userContextProvider)
        {
            // The first evaluator whose IsSuitable returns true is used. The four shown accept
            // disjoint node kinds, so a new evaluator that overlaps them only runs if it is placed
            // before the ones it overlaps.
            _evaluators.Add(new NullEvaluator());
            _evaluators.Add(new LiteralEvaluator());
            // Passing this lets function evaluators evaluate their arguments through the full
            // dispatch, including nested function calls.
            _evaluators.Add(new UserContextEvaluator(this, userContextProvider));
            _evaluators.Add(new CastFunctionEvaluator(this));
        }

        public object Evaluate(Expression expression)
        {
            var evaluator = _evaluators.FirstOrDefault(eval => eval.IsSuitable(expression));
            // This is thrown outside the try, so it is not an EvaluationException, and the
            // default-value overload lets it propagate.
            if (evaluator == null)
            {
                throw new NotSupportedException("The expression cannot be evaluated.");
            }

            try
            {
                return evaluator.Evaluate(expression);
            }
            catch (Exception ex)
            {
                // Nested argument failures arrive here already wrapped, so a deep failure is
                // wrapped once more at each level.
                throw new EvaluationException("The expression cannot be evaluated.", ex);
            }
        }

        public object Evaluate(Expression expression, object defaultValue)
        {
            try
            {
                return Evaluate(expression);
            }
            catch (EvaluationException)
            {
                // Only evaluation failures yield the default. A null expression or an unsupported
                // node still throws NotSupportedException.
                return defaultValue;
            }
        }
        
        private abstract class Evaluator
        {
            protected abstract bool IsSuitableNode(ExpressionNode node);

            protected abstract object EvaluateNode(ExpressionNode expression);

            public bool IsSuitable(Expression expression)
            {
                return (expression != null) && IsSuitableNode(expression.Node);
            }

            public object Evaluate(Expression expression)
            {
                // Re-checks suitability so that a direct call with the wrong node kind fails with
                // an ArgumentException instead of a cast error in EvaluateNode.
                if (!IsSuitable(expression))
                {
                    throw new ArgumentException("The expression has an improper node.", "expression");
                }

                return EvaluateNode(expression.Node);
            }
        }

        private class NullEvaluator : Evaluator
        {
            protected override bool IsSuitableNode(ExpressionNode node)
            {
                return node is NullNode;
            }

            protected override object EvaluateNode(ExpressionNode node)
            {
                // NULL nodes evaluate to DBNull.Value rather than a null reference. Passed to the
                // cast evaluators, Text turns it into an empty string and the numeric casts throw
                // InvalidCastException.
                return DBNull.Value;
            }
        }

        private class LiteralEvaluator : Evaluator
        {
            protected override bool IsSuitableNode(ExpressionNode node)
            {
                return node is LiteralNode;
            }

            protected override object EvaluateNode(ExpressionNode node)
            {
                return ((LiteralNode)node).Value;
            }
        }

        /// <summary>
        /// Evaluator for the GetUserValue function.
        /// </summary>
        private class UserContextEvaluator : Evaluator
        {
            private readonly IEvaluationService _evaluationService;
            private readonly Func<UserContext> _userContextProvider;
         
            public UserContextEvaluator(IEvaluationService evaluationService, Func<UserContext> userContextProvider)
            {
                if (evaluationService == null)
                {
                    throw new ArgumentNullException("evaluationService");
                }

                if (userContextProvider == null)
                {
                    throw new ArgumentNullException("userContextProvider");
                }

                _evaluationService = evaluationService;
                _userContextProvider = userContextProvider;
            }

            protected override bool IsSuitableNode(ExpressionNode node)
            {
                return IsGetUserValueFunction(node as FunctionNode);
            }

            protected override object EvaluateNode(ExpressionNode expression)
            {
                // Only the first argument is used; it is evaluated recursively and converted to a
                // string. A call with no arguments makes First throw, and the service wraps that
                // like any other failure.
                string key = Convert.ToString(_evaluationService.Evaluate(((FunctionNode)expression).Arguments.First()));
                
                // The provider is called on every evaluation, so the user is resolved at that
                // moment, not when the service was built.
                UserContext userContext = _userContextProvider();
                if (userContext == null)
                {
                    throw new InvalidOperationException("The user context is not resolved.");
                }

                return userContext.GetValue(key);
            }

            private static bool IsGetUserValueFunction(FunctionNode function)
            {
                return (function != null) && (function.FunctionName == "GetUserValue");
            }
        }

        private class CastFunctionEvaluator : Evaluator
        {
            private readonly IEvaluationService _evaluationService;
            
            public CastFunctionEvaluator(IEvaluationService evaluationService)
            {
                if (evaluationService == null)
                {
                    throw new ArgumentNullException("evaluationService");
                }

                _evaluationService = evaluationService;
            }

            protected override bool IsSuitableNode(ExpressionNode node)
            {
                var function = node as FunctionNode;
                return (function != null) && (IsCastFunction(function));
            }

            protected override object EvaluateNode(ExpressionNode node)
            {
                var function = (FunctionNode)node;
                // The argument is evaluated before the name is checked. Example: for a double
                // argument, Int gives 2 for 2.5 and 4 for 3.5, because Convert.ToInt32 rounds half
                // to even. Int("abc") throws FormatException, which the service wraps.
                object argument = _evaluationService.Evaluate(function.Arguments.First());
                switch (function.FunctionName)
                {
                    case "Decimal":
                        return Convert.ToDecimal(argument);
                    case "Int":
                        return Convert.ToInt32(argument);
                    case "Float":
                        return Convert.ToDouble(argument);
                    case "Text":
                        return Convert.ToString(argument);
                }

                // Reached only for a name outside these four cases. IsCastFunction admits the same
                // four names, so both lists must change together.
                throw new NotSupportedException();
            }

            private static bool IsCastFunction(FunctionNode function)
            {
                // Names are compared ordinally and with case, so "int" is not accepted here; no
                // other evaluator accepts it either, so it raises NotSupportedException.
                return (function.FunctionName == "Decimal")
                    || (function.FunctionName == "Float")
                    || (function.FunctionName == "Int")
                    || (function.FunctionName == "Text");
            }
        }
    }
}
