/*
 * Builds expression trees from literal, null and function nodes, and reads the context key of a
 * GetUserValue call found in a function's argument tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal static class ExpressionHelper
	{
		public static Expression NewLiteral(object value)
		{
			return new Expression { Node = new LiteralNode { Value = value } };
		}

		public static Expression NewNull()
		{
			return new Expression { Node = new NullNode() };
		}

		public static Expression NewFunction(string functionName, params Expression[] args)
		{
			FunctionNode result = new FunctionNode(functionName);
			result.Arguments.AddRange(args);
			return new Expression {Node = result};
		}

		/// <summary>
		/// Wraps a string expression in the conversion function for the target type, e.g. Currency
		/// gives Decimal(right). String returns the expression unchanged, and any other type throws
		/// InvalidOperationException.
		/// </summary>
		public static Expression CastStringToSemanticType(Expression right, DataType type)
		{
			switch (type)
			{
				case DataType.Number:
					right = NewFunction("Float", right);
					break;
				case DataType.Currency:
					right = NewFunction("Decimal", right);
					break;
				case DataType.DateTime:
					right = NewFunction("Int", right);
					break;
				case DataType.Date:
					right = NewFunction("Date", right);
					break;
				case DataType.String:
					break;
				default:
					throw new InvalidOperationException(string.Format("Can not cast '{0}' data type to string.", type));
			}
			return right;
		}
		
		/// <summary>
		/// Uses the function itself if it is GetUserValue, otherwise the first such call found in
		/// its arguments. The key is that call's first non-array string literal argument; an empty
		/// string stands for no call or no such argument.
		/// </summary>
		public static string GetUserContextKey(FunctionNode function)
		{
			function = IsGetUserValueFunction(function) ? function : GetUserValueFunction(function);
			if (function == null)
			{
				return "";
			}

			string result = function.Arguments.Where(x =>
			{
				LiteralNode literalNode = x.Node as LiteralNode;
				return literalNode != null && !literalNode.IsArray && literalNode.DataType == DataType.String;
			}).Select(x => ((LiteralNode) x.Node).Value as string).FirstOrDefault();

			return result ?? "";
		}

		/// <summary>
		/// Depth-first search in argument order: each nested function is checked by name and then
		/// searched before its next sibling, so the first match in that order wins; returns null
		/// when there is none.
		/// </summary>
		private static FunctionNode GetUserValueFunction(FunctionNode function)
		{
			foreach (Expression expression in function.Arguments)
			{
				FunctionNode child = expression.Node as FunctionNode;
				if (child != null)
				{
					if (child.FunctionName == "GetUserValue")
					{
						return child;
					}
                    child = GetUserValueFunction(child);
					if (child != null)
					{
						return child;
					}
				}
			}
			return null;
		}

		public static bool IsGetUserValueFunction(FunctionNode function)
		{
			return function.FunctionName == "GetUserValue";
		}
	}
}
