/*
 * A named perspective of a semantic model that owns an item collection created with itself as
 * owner. PerspectiveCollection sets and clears its model.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	public class Perspective : IdentifiableItem
	{
		private SemanticModel _semanticModel;
		private string _name;
        private readonly ItemCollection _items;

        internal Perspective( )
        {
            _name = string.Empty;
            _items = new ItemCollection( this );
        }

		internal Perspective( string name )
		{
			// An empty name is refused as well as null, both with ArgumentNullException. The
			// parameterless constructor and the Name setter both allow an empty name.
			if ( string.IsNullOrEmpty( name ) )
				throw new System.ArgumentNullException( "name" );
			_name = name;
            _items = new ItemCollection( this );
		}

		public override SemanticModel SemanticModel
		{
			get
			{
				return _semanticModel;
			}
		    internal set
		    {
			    _semanticModel = value;
		    }
		}

		public string Name
		{
			get { return _name; }
            set
            {
                if ( value == null )
                {
                    value = string.Empty;
                }
                _name = value;
            }
		}

		public ItemCollection Items
		{
			get { return _items; }
		}
	}
}
