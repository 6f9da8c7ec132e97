using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Represents a client script builder.
    /// </summary>
    public class ScriptWriter
    {
        /// <summary>
        /// Generates client script for the specified script expression.
        /// </summary>
        /// <param name="expression">The script expression.</param>
        /// <returns>The client script for the specified script expression.</returns>
        public string Write(ScriptExpression expression)
        {
            // Build is protected internal, so code outside this assembly gets script text only
            // through this method. A null expression throws NullReferenceException.
            return expression.Build();
        }
    }

    /// <summary>
    /// Represents a base class for a client script expression.
    /// </summary>
    public abstract class ScriptExpression
    {
        /// <summary>
        /// When overridden in a derived class, returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal abstract string Build();
    }

    /// <summary>
    /// Represents a client script variable declaration.
    /// </summary>
    public class Var : ScriptExpression
    {
        #region Fields

        /// <summary>
        /// Name of variable.
        /// </summary>
        private readonly string _name;

        #endregion

        /// <summary>
        /// Initializes a new instance of a <see cref="Var"/> class 
        /// with the specified variable name.
        /// </summary>
        /// <param name="name">The name of variable.</param>
        /// <exception cref="ArgumentNullException">Variable <paramref name="name"/> must not be null.</exception>
        public Var(string name)
        {
            // Empty names are rejected as well as null, and both cases throw
            // ArgumentNullException.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            _name = name;
        }

        /// <summary>
        /// Gets the name of variable.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets or sets the expression for initialization of variable.
        /// </summary>
        public ScriptExpression Initializer { get; set; }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Example: name "x" with initializer Const("a") gives "var x = 'a';" followed by a
            // line break. Without an initializer it gives "var x;".
            var builder = new StringBuilder("var ");
            builder.Append(_name);

            // The initializer is built recursively, so any expression, including a function or an
            // object, can appear on the right-hand side.
            if (Initializer != null)
                builder.AppendFormat(" = {0}", Initializer.Build());
            // AppendLine ends each declaration with a line break, so declarations that a caller
            // concatenates stay on separate lines.
            builder.AppendLine(";");

            return builder.ToString();
        }
    }

    /// <summary>
    /// Represents a client script object expression.
    /// </summary>
    public class Obj : ScriptExpression
    {
        #region Fields

        /// <summary>
        /// Fields of object.
        /// </summary>
        private readonly Dictionary<string, ScriptExpression> _fields = new Dictionary<string, ScriptExpression>();

        #endregion
        
        /// <summary>
        /// Creates the specified collection of fields for object.
        /// </summary>
        /// <typeparam name="T">Type of item.</typeparam>
        /// <param name="collection">The collection of items.</param>
        /// <param name="keySelector">The transform function that produces field name for the specified item.</param>
        /// <param name="valueSelector">The transform function that produces field value for the specified item.</param>
        /// <returns>The instance of <see cref="Obj"/>.</returns>
        /// <exception cref="ArgumentNullException">Either <paramref name="collection"/>, <paramref name="keySelector"/> or <paramref name="valueSelector"/> must not be null.</exception>
        public static Obj Create<T>(IEnumerable<T> collection, Func<T, string> keySelector, Func<T, ScriptExpression> valueSelector)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");
            if (keySelector == null)
                throw new ArgumentNullException("keySelector");
            if (valueSelector == null)
                throw new ArgumentNullException("valueSelector");

            // Each item contributes exactly one field. An empty collection yields an object with
            // no fields.
            var retval = new Obj();
            foreach (var item in collection)
            {
                var key = keySelector(item);
                var value = valueSelector(item);
                // Add is used rather than the indexer, so a duplicate key throws ArgumentException
                // instead of replacing the earlier field. A null key throws ArgumentNullException.
                retval.Fields.Add(key, value);
            }

            return retval;
        }

        /// <summary>
        /// Gets the fields names and expressions for initialization of fields values.
        /// </summary>
        /// <returns>The fields of object.</returns>
        public Dictionary<string, ScriptExpression> Fields
        {
            // The dictionary itself is returned, so callers add or remove fields on it directly.
            get { return _fields; }
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Keys are written verbatim and unquoted, so each must already be valid as a script
            // property name, and every value must be non-null. Example: fields a = Const("1") and
            // b = Const(typeof(int), "2") give "{\na:'1',\nb:2\n}". No fields give "{\n\n}".
            return String.Format("{{\n{0}\n}}", String.Join(",\n", _fields.Select(x => String.Format("{0}:{1}", x.Key, x.Value.Build())).ToArray()));
        }
    }

    /// <summary>
    /// Represents a client script function expression.
    /// </summary>
    public class Func : ScriptExpression
    {
        /// <summary>
        /// Arguments of function.
        /// </summary>
        private readonly List<string> _arguments = new List<string>();

        /// <summary>
        /// Body of function.
        /// </summary>
        private readonly List<ScriptExpression> _body = new List<ScriptExpression>();

        /// <summary>
        /// Gets the function argument names.
        /// </summary>
        /// <returns>The function arguments names.</returns>
        public List<string> Arguments
        {
            // The list itself is returned, and argument names are written verbatim without
            // checking.
            get { return _arguments; }
        }

        /// <summary>
        /// Gets the contained script expressions.
        /// </summary>
        /// <returns>The function body expressions.</returns>
        public List<ScriptExpression> Body
        {
            get { return _body; }
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Body expressions are joined with "; " inside the braces. Example: arguments a and b
            // with body Return(Const(typeof(int), "1")) give "function (a, b) {return 1;}". An
            // empty function gives "function () {}".
            return String.Format("function ({0}) {{{1}}}", String.Join(", ", _arguments.ToArray()), String.Join("; ", _body.Select(x => x.Build()).ToArray()));
        }
    }

    /// <summary>
    /// Represents a client script expression that has a constant value.
    /// </summary>
    public class Const : ScriptExpression
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Const"/> class.
        /// </summary>
        public Const()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Const"/> class
        /// with specified type and value.
        /// </summary>
        /// <param name="type">The type of constant value.</param>
        /// <param name="value">The constant value.</param>
        public Const(System.Type type, string value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Const"/> class
        /// with specified value whose type is <see cref="String"/>.
        /// </summary>
        /// <param name="value">The constant value.</param>
        public Const(string value)
            : this(typeof(string), value)
        {
        }

        /// <summary>
        /// Gets or sets the type of a constant value.
        /// </summary>
        public System.Type Type { get; set; }

        /// <summary>
        /// Gets or sets the value of a constant value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Backslashes are doubled first. Doing it after the other replacements would double
            // the backslashes those replacements insert. Only backslash, line feed and carriage
            // return are escaped here.
            Func<String, String> escapeText = x => x.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");                       
            
            // Only Type string quotes the value. Any other Type, including null from the
            // parameterless constructor, writes Value as raw script, and a null Value is returned
            // as null. The single-quote replacement runs after escapeText for the same ordering
            // reason, and the Contains check only skips a Replace that would change nothing.
            // Example: "it's" gives 'it\'s', while Type int with Value "5" gives 5.
            if (Type == typeof(string) && Value != null)
                return String.Format("'{0}'", Value.Contains("'") ? escapeText(Value).Replace("'", "\\'") : escapeText(Value));
            else
                return Value;
        }
    }

    /// <summary>
    /// Represents a client script array expression.
    /// </summary>
    internal class JsArray : ScriptExpression
    {
        /// <summary>
        /// The caller's array is kept by reference, so changes made to it before Build appear in
        /// the output.
        /// </summary>
        private readonly ScriptExpression[] _values;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsArray"/> class.
        /// </summary>
        /// <param name="values">Array values.</param>
        public JsArray(ScriptExpression[] values)
        {
            // Null is rejected. An empty array is allowed and builds "[]".
            if (values == null)
                throw new ArgumentNullException("values");

            _values = values;
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Example: Const("a") and Const(typeof(int), "2") give "['a', 2]".
            return String.Format("[{0}]", String.Join(", ", _values.Select(x => x.Build()).ToArray()));
        }
    }

    /// <summary>
    /// Represents a base class for values of <see cref="ScriptExpression"/>.
    /// </summary>
    public abstract class ValueExpression : ScriptExpression
    {
        /// <summary>
        /// Gets or sets the value expression of a member.
        /// </summary>
        public ScriptExpression Value { get; set; }
    }

    /// <summary>
    /// Represents a new type instance client script expression.
    /// </summary>
    public class CtorInvoke : ScriptExpression
    {
        #region Fields

        /// <summary>
        /// The name of type.
        /// </summary>
        private readonly string _type;

        /// <summary>
        /// The constructor parameters.
        /// </summary>
        private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CtorInvoke"/> class 
        /// with specified type name.
        /// </summary>
        /// <param name="type">The name of type.</param>
        /// <exception cref="ArgumentNullException">Type <paramref name="type"/> must not be null.</exception>
        public CtorInvoke(string type)
        {
            // Empty type names are rejected along with null.
            if (string.IsNullOrEmpty(type))
                throw new ArgumentNullException("type");
            _type = type;
        }

        /// <summary>
        /// Gets the name of type.
        /// </summary>        
        public string Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Gets the constructor parameters.
        /// </summary>
        public List<ScriptExpression> Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // The type name is written verbatim. Example: type "Foo" with parameters
            // Const(typeof(int), "1") and Const("x") gives "new Foo(1, 'x')".
            return String.Format("new {0}({1})", Type, String.Join(", ", Parameters.Select(x => x.Build()).ToArray()));
        }
    }

    /// <summary>
    /// Represents a method invocation client script expression.
    /// </summary>
    public class MethodInvoke : ScriptExpression
    {
        #region Fields

        /// <summary>
        /// The target object expression.
        /// </summary>
        private readonly ScriptExpression _target;

        /// <summary>
        /// The name of method.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// The method parameters.
        /// </summary>
        private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

        #endregion

        /// <summary>
        /// Initializes a new instance of a <see cref="MethodInvoke"/> class
        /// with the specified target object and method name.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="name">The name of method.</param>
        /// <exception cref="ArgumentNullException">Target object <paramref name="target"/> or method <paramref name="name"/> must not be null.</exception>
        public MethodInvoke(ScriptExpression target, string name)
        {
            // Both checks run before any field is set, so a constructed instance always has a
            // target and a non-empty name.
            if (target == null)
                throw new ArgumentNullException("target");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            _target = target;
            _name = name;
        }

        /// <summary>
        /// Gets the target object of method.
        /// </summary>
        public ScriptExpression Target
        {
            get { return _target; }
        }

        /// <summary>
        /// Gets the name of method.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the method parameters.
        /// </summary>
        public List<ScriptExpression> Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // The text ends with a semicolon, so an invocation reads as a complete statement.
            // Example: target x, name "f", parameters 1 and 'a' give "x.f(1, 'a');".
            return String.Format("{0}.{1}({2});", Target.Build(), Name, String.Join(", ", _parameters.Select(x => x.Build()).ToArray()));
        }
    }

    /// <summary>
    /// Represents a function invocation client script expression.
    /// </summary>
    public class FunctionInvoke : ScriptExpression
    {
        /// <summary>
        /// The name of method.
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// The function parameters.
        /// </summary>
        private readonly List<ScriptExpression> _parameters = new List<ScriptExpression>();

        /// <summary>
        /// Initializes a new instance of a <see cref="FunctionInvoke"/> class
        /// with the specified target object and method name.
        /// </summary>
        /// <param name="name">The name of method.</param>
        /// <exception cref="ArgumentNullException">Method <paramref name="name"/> must not be null.</exception>
        public FunctionInvoke(string name)
        {
            // Empty names are rejected along with null.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            _name = name;
        }

        /// <summary>
        /// Gets the name of method.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the function parameters.
        /// </summary>
        public List<ScriptExpression> Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // The function name is written verbatim and the text ends with a semicolon. Example:
            // name "alert" with Const("hi") gives "alert('hi');".
            return String.Format("{0}({1});", Name, String.Join(", ", _parameters.Select(x => x.Build()).ToArray()));
        }
    }

    /// <summary>
    /// Represents a return statement client script expression.
    /// </summary>
    public sealed class Return : ScriptExpression
    {        
        /// <summary>
        /// gets or sets the script expression result value.
        /// </summary>
        public ScriptExpression Result { get; set; }

        /// <summary>
        /// Initializes a new instance of a <see cref="Return"/> class
        /// with specified result.
        /// </summary>
        /// <param name="result">The expression result.</param>
        public Return(ScriptExpression result)
        {
            // Result is not checked here. It must be non-null by the time Build runs.
            Result = result;
        }

        /// <summary>
        /// Returns the client script text for this script expression.
        /// </summary>
        /// <returns>The client script for this script expression.</returns>
        protected internal override string Build()
        {
            // Example: Result Const(typeof(bool), "true") gives "return true;".
            return String.Format("return {0};", Result.Build());
        }        
    }

    /// <summary>
    /// Provides an additional methods for creation of instances of <see cref="ScriptExpression"/> class.
    /// </summary>
    internal static class ScriptExpressionDslExtension
    {
        /// <summary>
        /// Gets script expression for accessing client control client object.
        /// </summary>
        /// <param name="value">The client control.</param>
        /// <returns>The script expression for accessing client object.</returns>
        public static Const ToExpression(this ClientControl value)
        {
            // Type is left null, so Build emits the instance name unquoted and the expression
            // refers to the client object rather than to a string.
            return new Const { Value = value.InstanceName };
        }

        /// <summary>
        /// Creates method invocation expression.
        /// </summary>
        /// <param name="value">The target object.</param>
        /// <param name="name">The method name.</param>
        /// <param name="parameters">The parameters of method.</param>
        /// <returns>The method invocation expression.</returns>
        public static MethodInvoke Invoke(this ScriptExpression value, string name, params ScriptExpression[] parameters)
        {
            // Typical use: control.ToExpression().Invoke("show", new Const("a")) builds a call
            // such as "<InstanceName>.show('a');" on the client object.
            var retval = new MethodInvoke(value, name);
            // When no extra arguments are given, params passes an empty array. Passing an explicit
            // null makes AddRange throw ArgumentNullException.
            retval.Parameters.AddRange(parameters);
            return retval;
        }

        /// <summary>
        /// Creates the return statement expression.
        /// </summary>
        /// <param name="value">The script expression result.</param>
        /// <returns>The return statement expression.</returns>
        public static Return Return(this ScriptExpression value)
        {
            return new Return(value);
        }

        /// <summary>
        /// Creates function with the specified arguments and body.
        /// </summary>
        /// <param name="value">The function body.</param>
        /// <param name="parameters">The function arguments.</param>
        /// <returns>The instance of <see cref="Func"/>.</returns>
        public static Func Function(this ScriptExpression value, params string[] parameters)
        {
            var retval = new Func();
            // Null and empty parameter arrays both give a function without arguments.
            if (parameters != null && parameters.Length != 0)
                retval.Arguments.AddRange(parameters);
            // The expression becomes the whole body. Example: x.Invoke("close").Function("e")
            // gives "function (e) {x.close();}".
            retval.Body.Add(value);
            return retval;
        }
    }
}
