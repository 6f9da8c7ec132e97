/*
 * A read-only view over the supplied list. Find returns the first role whose Name, which may be a
 * default name, matches exactly, or null if none does.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class RoleCollection : System.Collections.ObjectModel.ReadOnlyCollection<Role>
    {
        public RoleCollection( IList<Role> list )
            : base( list )
        {
        }

        public Role Find( string name )
        {
            return this.FirstOrDefault(
                role => name == role.Name );
        }
    }
}
