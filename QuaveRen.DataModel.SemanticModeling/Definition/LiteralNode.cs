/*
 * Holds a constant of an expression tree, along with a model data type that the Value setter
 * infers from the assigned .NET object. A scalar is mapped through GetDataType. A collection other
 * than a string or byte array becomes an array literal, and all its non-null elements must share
 * one type. Float values are checked for infinity, NaN and Double.Epsilon before they are stored.
 * Clone copies the stored fields directly and skips that validation.
 */
using System;
using System.Collections;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a data model literal.
    /// </summary>
    public class LiteralNode : ExpressionNode
    {
        DataType _dataType;
        object _value;
    
        /// <summary>
        /// Gets or sets the data type of the node.
        /// </summary>
        public DataType DataType
        {
            get { return _dataType; }
            // This is not checked against the stored value, and the next Value assignment
            // recomputes and overwrites it.
            set { _dataType = value; }
        }

        /// <summary>
        /// Gets or sets the value of the node.
        /// </summary>
        public object Value
        {
            get { return _value; }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // Strings and byte arrays count as scalars here, so only other collections go
                // through the element-by-element path.
                if (IsArrayType(value))
                {
                    // Null means no type has been seen yet, so an empty collection leaves the
                    // literal typed Null.
                    _dataType = DataType.Null;

                    DataType type;
                    foreach (object item in (IEnumerable)value)
                    {
                        type = GetDataType(item);

                        // Null elements are skipped. So {1, null, 2L} ends as Integer, since int
                        // and long both map to Integer, while {1, "a"} throws on its second
                        // element. An element that is itself a collection other than byte[] throws
                        // from GetDataType.
                        if (_dataType != type && type != DataType.Null && _dataType != DataType.Null)
                        {
                            throw new ArgumentOutOfRangeException("value");
                        }

                        if (type != DataType.Null)
                        {
                            _dataType = type;
                        }
                    }
                }
                else
                {
                    _dataType = GetDataType(value);
                }

                // This covers both double and float input, because both map to Float. A float is
                // widened to double before the check, so float infinities and NaN are rejected as
                // well.
                if (_dataType == DataType.Float)
                {
                    if (IsArrayType(value))
                    {
                        foreach (object item in (IEnumerable)value)
                        {
                            CheckDoubleSpecialValues(Convert.ToDouble(item));
                        }
                    }
                    else
                    {
                        CheckDoubleSpecialValues(Convert.ToDouble(value));
                    }
                }

                _value = value;
            }
        }

        private static void CheckDoubleSpecialValues(double d)
        {
            if (Double.IsInfinity(d))
            {
                throw new SemanticModelingException("The positive or negative infinity values of System.Double is a not valid literal value.");
            }

            if (Double.IsNaN(d))
            {
                throw new SemanticModelingException("The not a number value of System.Double is a not valid literal value.");
            }

            // Only the exact smallest positive double is rejected; other subnormal values pass.
            if (d == Double.Epsilon)
            {
                throw new SemanticModelingException("The epsilon value of System.Double is a not valid literal value.");
            }
        }

        /// <summary>
        /// Gets whether the literal value is actually an array literal.
        /// </summary>
        public bool IsArray
        {
            // This is false until a value is assigned, because a null field is not IEnumerable.
            get { return IsArrayType(_value); }
        }

        private static bool IsArrayType(object value)
        {
            return (value is IEnumerable) && !(value is string) && !(value is byte[]);
        }

        // Gets the data model data type for a .Net data type.
        private static DataType GetDataType(object o)
        {
            if (o == null)
            {
                return DataType.Null;
            }

            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Boolean:
                    return DataType.Boolean;
                case TypeCode.Byte:
                    return DataType.Integer;
                // A character gets an integer data type, but the stored value itself stays a Char.
                case TypeCode.Char:
                    return DataType.Integer;
                case TypeCode.DateTime:
                    return DataType.DateTime;
                case TypeCode.DBNull:
                    return DataType.Null;
                case TypeCode.Decimal:
                    return DataType.Decimal;
                case TypeCode.Double:
                    return DataType.Float;
                case TypeCode.Empty:
                    return DataType.Null;
                case TypeCode.Int16:
                    return DataType.Integer;
                case TypeCode.Int32:
                    return DataType.Integer;
                case TypeCode.Int64:
                    return DataType.Integer;
                case TypeCode.SByte:
                    return DataType.Integer;
                case TypeCode.Single:
                    return DataType.Float;
                case TypeCode.String:
                    return DataType.String;
                case TypeCode.UInt16:
                    return DataType.Integer;
                case TypeCode.UInt32:
                    return DataType.Integer;
                case TypeCode.UInt64:
                    return DataType.Integer;
                default:
                    // Guid and byte[] report TypeCode.Object, so they are told apart here by exact
                    // type, and any other object type is refused.
                    if (o.GetType() == typeof(Guid))
                    {
                        return DataType.String;
                    }
                    if (o.GetType() == typeof(byte[]))
                    {
                        return DataType.Binary;
                    }

                    throw new SemanticModelingException("Unsupported .Net data type.");
            }
        }

        /// <summary>
        /// Creates a new <see cref="LiteralNode"/> that is a copy of the current instance.
        /// </summary>
        /// <returns>A new <see cref="LiteralNode"/> that is a copy of the current instance.</returns>
        public override object Clone()
        {
            LiteralNode clone = new LiteralNode();

            clone._dataType = _dataType;
            // The value reference is shared, so an array literal's collection is the same instance
            // in both nodes. The clone also keeps the original's Expression.
            clone._value = _value;
            clone.Expression = Expression;

            return clone;
        }
    }
}
