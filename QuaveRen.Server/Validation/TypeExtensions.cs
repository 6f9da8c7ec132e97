using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Provides helper methods comparing column types.
    /// </summary>
    internal static class TypeExtensions
    {
        /// <summary>
        /// The implicit (widening) numeric conversions of C#: each type with the types its values
        /// convert to without loss.
        /// </summary>
        private static readonly Dictionary<Type, Type[]> ImplicitNumericConversions = new Dictionary<Type, Type[]>
        {
            { typeof(sbyte), new[] { typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(byte), new[] { typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(short), new[] { typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(ushort), new[] { typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(int), new[] { typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(uint), new[] { typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(long), new[] { typeof(float), typeof(double), typeof(decimal) } },
            { typeof(ulong), new[] { typeof(float), typeof(double), typeof(decimal) } },
            { typeof(char), new[] { typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(float), new[] { typeof(double) } }
        };

        /// <summary>
        /// Tells whether a value of <paramref name="type"/> can be cast to <paramref name="target"/>
        /// without loss: the same or a base type, or a widening numeric conversion. Nullable types
        /// compare by their underlying types.
        /// </summary>
        public static bool IsCastableTo(this Type type, Type target)
        {
            if (type == null || target == null)
                return false;

            type = Nullable.GetUnderlyingType(type) ?? type;
            target = Nullable.GetUnderlyingType(target) ?? target;

            Type[] targets;
            return target.IsAssignableFrom(type)
                || (ImplicitNumericConversions.TryGetValue(type, out targets) && Array.IndexOf(targets, target) >= 0);
        }
    }
}
