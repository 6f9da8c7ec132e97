/*
 * Builds expression nodes for the semantic model editor: literals, nulls, function calls, and a
 * conversion call that wraps a string expression to match a target data type. It also reads the
 * string key given to a GetUserValue call, checking the function itself first and then its nested
 * function arguments. A small parser turns a value's text into a format string through
 * AttributeFormatProvider using UserCulture.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	static class ExpressionHelper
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
			var functionNode = new FunctionNode(functionName);
			functionNode.Arguments.AddRange(args);
			return new Expression() { Node = functionNode };
		}

		/// <summary>
		/// String needs no conversion, so the expression is returned unchanged; any data type not
		/// listed throws InvalidOperationException.
		/// </summary>
		public static Expression CastStringToSemanticType(Expression right, DataType type)
		{
			switch (type)
			{
				case DataType.Float:
					right = NewFunction("Float", right);
					break;
				case DataType.Decimal:
					right = NewFunction("Decimal", right);
					break;
				case DataType.Integer:
					right = NewFunction("Int", right);
					break;
				case DataType.DateTime:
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
		/// Takes the first non-array string literal argument of the GetUserValue call, or "" when
		/// there is no such call or literal; e.g. F(GetUserValue("Login")) yields "Login".
		/// </summary>
		public static string GetUserContextKey(FunctionNode function)
		{
			function = IsGetUserValueFunction(function) ? function : GetUserValueFunction(function);
			return function == null
				? ""
				: (function.Arguments.Where(
					x => x.Node is LiteralNode && ((LiteralNode)x.Node).IsArray == false 
						&& ((LiteralNode)x.Node).DataType == DataType.String)
						.Select(x => ((LiteralNode)x.Node).Value as string)
						.FirstOrDefault() ?? "");
		}

		/// <summary>
		/// Depth-first: a non-matching function argument is searched fully before its next sibling,
		/// so the first match in that order wins; null if none.
		/// </summary>
		static FunctionNode GetUserValueFunction(FunctionNode function)
		{
			foreach (var argument in function.Arguments)
			{
				var child = argument.Node as FunctionNode;
				if (child != null)
				{
					if (child.FunctionName == "GetUserValue")
					{
						return child;
					}
					else
					{
						child = GetUserValueFunction(child);
						if (child != null)
						{
							return child;
						}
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

	class AttributeFormatParser : ICustomParser
	{
		public object Parse(object value)
		{
			// The value must not be null, because ToString is called on it.
			return new AttributeFormatProvider(string.Empty, UserCulture).GetFormatString(value.ToString());
		}

		public System.Globalization.CultureInfo UserCulture { get; set; }
	}
}
