/*
 * Immutable holder of three strings, a property, its value and a type, set once in the constructor
 * and exposed through read-only getters.
 */
namespace QuaveRen.Server.Runner.Executing.AR {

	class PropertyElement
    {
		private readonly string _property;
		private readonly string _value;
		private readonly string _type;
	
       public PropertyElement(string property, string value, string type)
		{
			_property = property;
			_value = value;
			_type = type;
		}
		
		public string Property {get { return _property; }}
		public string Value {get { return _value; }}
		public string Type {get {return _type; }}

	}


}
