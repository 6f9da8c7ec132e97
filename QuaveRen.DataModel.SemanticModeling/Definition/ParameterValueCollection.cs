/*
 * A plain list of parameter values with no owner. AddRange adds each item of the sequence in order
 * through Add.
 */
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class ParameterValueCollection : System.Collections.ObjectModel.Collection<ParameterValue>
    {
        public void AddRange( IEnumerable<ParameterValue> enumerable )
        {
            foreach ( ParameterValue item in enumerable )
            {
                Add( item );
            }
        }
    }
}
