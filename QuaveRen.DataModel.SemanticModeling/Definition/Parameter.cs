/*
 * Describes one query parameter: its name, data type, nullability, blank handling, cardinality,
 * default value expression and current value. ParameterCollection sets SemanticQuery, and
 * FindParameter matches on Name.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class Parameter : SemanticQueryItem
    {
        private string _name;

        public override SemanticQuery SemanticQuery
        {
            get; 
            internal set;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // Null is stored as an empty string, so Name is never null when it is read.
                if ( value == null )
                {
                    value = string.Empty;
                }
                _name = value;
            }
        }

        public DataType DataType
        {
            get; 
            set;
        }

        public bool Nullable
        {
            get; 
            set;
        }

        public bool AllowBlank
        {
            get; 
            set;
        }

        public Cardinality Cardinality
        {
            get; 
            set;
        }

        public Expression DefaultValueExpression
        {
            get; 
            set;
        }

        public object Value
        {
            get;
            set;
        }
    }
}
