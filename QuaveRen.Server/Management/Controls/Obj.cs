/*
 * Builds a script object literal from named child expressions. Create validates its arguments and
 * maps each collection item to a key and an expression. Build renders each pair as key:value
 * inside braces, one pair per line, separated by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Management.Controls
{
    public class Obj
        : ScriptExpression
    {
        private readonly Dictionary<string, ScriptExpression> _fields = new Dictionary<string, ScriptExpression>();

        public static Obj Create<T>(IEnumerable<T> collection, Func<T, string> keySelector, Func<T, ScriptExpression> valueSelector)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            if (valueSelector == null)
            {
                throw new ArgumentNullException("valueSelector");
            }

            Obj result = new Obj();

            foreach (T item in collection)
            {
                string key = keySelector(item);
                ScriptExpression value = valueSelector(item);
                // Dictionary.Add throws ArgumentException when two items map to the same key and
                // ArgumentNullException for a null key, so keys must be distinct and non-null.
                result.Fields.Add(key, value);
            }

            return result;
        }

        /// <summary>
        /// This returns the live dictionary, so fields added after Create also appear in the next
        /// Build.
        /// </summary>
        public Dictionary<string, ScriptExpression> Fields
        {
            get
            {
                return _fields;
            }
        }

        protected internal override string Build()
        {
            // Keys are written as given, without quotes or escaping. For fields a→x and b→y the
            // output is "{\na:x,\nb:y\n}", and an empty object gives "{\n\n}".
            return string.Format("{{\n{0}\n}}",
                string.Join(",\n",
                    _fields
                    .Select(x => string.Format("{0}:{1}", x.Key, x.Value.Build()))
                    .ToArray()
                )
            );
        }
    }
}
