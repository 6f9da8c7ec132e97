/*
 * Turns semantic model expressions and attribute references into readable text for the model
 * editor. Format(Expression) returns the expression name when it has no node; otherwise it
 * dispatches on the node type. A FunctionNode becomes an operator, "UserContext." text or a call.
 * An AttributeReferenceNode becomes the attribute name in brackets, and a LiteralNode becomes
 * culture-formatted text. For example, EqualTo(Region attribute, string literal "North") gives
 * "[Region] = 'North'". Attribute references become the role path and attribute, such as "Customer
 * \ Orders (Amount)". A visitor chooses the text of each part, and a private visitor supplies
 * plain names. Null inputs throw ArgumentNullException.
 */
using System;
using System.Globalization;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal static class SemanticModelFormatExtension
    {
        public static string Format(this Expression expression)
        {
            ThrowIfNull(expression, "expression");
            // With no node, only the name is shown, with no brackets or quotes.
            return expression.Node == null ? expression.Name : Format(expression.Node);
        }

        public static string Format(this AttributeReference attributeRef)
        {
            // Uses the default visitor, which formats each part by its Name.
            return Format(attributeRef, new AttributeReferenceVisitor());
        }

        public static string Format(this AttributeReference attributeRef, IAttributeReferenceVisitor visitor)
        {
            // Format Attribute reference path
            ThrowIfNull(attributeRef, "attributeRef");
            ThrowIfNull(visitor, "visitor");
            string path = string.Empty;
            // Without a role path the entity stands alone, e.g. "Customer (Name)".
            if ((attributeRef.Path == null) || (attributeRef.Path.Count == 0))
            {
                path = visitor.Format(attributeRef.Entity);
            }
            else
            {
                // TakeWhile stops at the first item without a role or related entity, so every
                // item after it is dropped too, even if valid.
                foreach (RolePathItem rolePathItem in attributeRef.Path.TakeWhile(rolePath => rolePath.Role != null && rolePath.Role.RelatedEntity != null))
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        // The escaped literal is a single backslash with spaces around it, giving
                        // "Customer \ Orders".
                        path += " \\ ";
                    }
                    path += visitor.Format(rolePathItem);
                }
            }
            // The attribute follows in parentheses; a null attribute gives "path ()" with the
            // default visitor.
            return string.Format("{0} ({1})", path, visitor.Format(attributeRef.Attribute));
        }

        private static string Format(this ExpressionNode node)
        {
            ThrowIfNullNode(node);
            // Node types are tested in this order; any other node falls back to ToString.
            if (node is FunctionNode)
            {
                return Format((FunctionNode)node);
            }
            if (node is AttributeReferenceNode)
            {
                return Format((AttributeReferenceNode)node);
            }
            if (node is LiteralNode)
            {
                return Format((LiteralNode)node);
            }
            return node.ToString();
        }

        private static string Format(this FunctionNode node)
        {
            ThrowIfNullNode(node);
            if (node.FunctionName == "EqualTo")
            {
                // EqualTo and NotEqualTo read the first two arguments only, so they need at least
                // two.
                return string.Format("{0} = {1}", node.Arguments[0].Format(), node.Arguments[1].Format());
            }
            if (node.FunctionName == "NotEqualTo")
            {
                return string.Format("{0} <> {1}", node.Arguments[0].Format(), node.Arguments[1].Format());
            }
            if (node.FunctionName == "GetUserValue")
            {
                // The first argument's node is formatted and its quotes removed: a string literal
                // 'Region' yields "UserContext.Region"; a null node throws ArgumentNullException.
                var expression = node.Arguments[0];
                var formatted = expression.Node.Format();
                return string.Format("UserContext.{0}", formatted.Replace("'", string.Empty));
            }
            // Other functions keep their name with comma-separated arguments, each formatted
            // through Format(Expression), e.g. "Sum([Amount])".
            return string.Format("{0}({1})", node.FunctionName, string.Join(", ", node.Arguments.Select(Format).ToArray()));
        }

        private static string Format(this AttributeReferenceNode node)
        {
            ThrowIfNullNode(node);
            // Only the attribute name is used, without its entity, so attributes with the same
            // name in different entities look alike.
            return string.Format("[{0}]", node.Attribute.Name);
        }

        private static string Format(this LiteralNode node)
        {
            ThrowIfNullNode(node);
            string format;
            // Values use the current UI culture, so a numeric 1.5 shows as "1,5" under a
            // comma-decimal culture; Null ignores the value and prints NULL; strings get single
            // quotes; any other DataType throws ArgumentOutOfRangeException.
            switch (node.DataType)
            {
                case DataType.Boolean:
                case DataType.Byte:
                case DataType.SByte:
                case DataType.Numeric:
                case DataType.Time:
                    format = "{0}";
                    break;
                case DataType.Null:
                    format = "NULL";
                    break;
                case DataType.String:
                    format = "'{0}'";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return string.Format(CultureInfo.CurrentUICulture, format, node.Value);
        }

        /// <summary>
        /// Fixes the reported parameter name to "node" for the node overloads.
        /// </summary>
        private static void ThrowIfNullNode(object node)
        {
            ThrowIfNull(node, "node");
        }

        private static void ThrowIfNull(object node, string argument)
        {
            if (node == null)
            {
                throw new ArgumentNullException(argument);
            }
        }

        /// <summary>
        /// Default visitor: a null entity or attribute formats as an empty string.
        /// </summary>
        private sealed class AttributeReferenceVisitor : IAttributeReferenceVisitor
        {
            #region IAttributeReferenceVisitor Members
            public string Format(Entity entity)
            {
                return entity != null ? entity.Name : string.Empty;
            }

            public string Format(DataModel.SemanticModeling.Definition.Attribute attribute)
            {
                return attribute != null ? attribute.Name : string.Empty;
            }

            public string Format(RolePathItem pathItem)
            {
                // Called only on items that passed the TakeWhile check, so Role is non-null here.
                return pathItem.Role.Name;
            }
            #endregion
        }
    }
}
