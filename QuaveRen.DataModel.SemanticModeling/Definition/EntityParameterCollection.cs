using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="EntityParameter"/>.
    /// </summary>
    public class EntityParameterCollection : Collection<EntityParameter>
    {
		/// <summary>
		/// Adds all the elements of the specified collection to the end of the collection.
		/// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(System.Collections.Generic.IEnumerable<EntityParameter> enumerable)
        {
            // Items are added one by one through Add, so any Collection overrides still run for
            // each. A null enumerable throws when the loop starts.
            foreach (EntityParameter item in enumerable)
            {
                Add(item);
            }
        }
    }
}
