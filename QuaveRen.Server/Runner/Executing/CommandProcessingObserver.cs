using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.Server.Runner.Executing
{
    /// <summary>
    /// This class allows us to get the list of used attributes of each data model query
    /// </summary>
    public class CommandProcessingObserver : ICommandProcessingObserver
    {
        public CommandProcessingObserver()
        {
            // The comparer keys on entity and attribute name, so repeated notifications for one
            // attribute are stored once.
            AttributesInfo = new HashSet<AttributeInfo>(new AttributeInfoEqualityComparer());
        }

        /// <summary>
        /// implementation of the interface. Stores the attribute info in current execution context
        /// </summary>
        /// <param name="attributeInfo"></param>
        public void Notify(AttributeInfo attributeInfo)
        {
            AttributesInfo.Add(attributeInfo);
        }

        /// <summary>
        /// list of the used attributes
        /// </summary>
        public HashSet<AttributeInfo> AttributesInfo { get; private set; }

        private class AttributeInfoEqualityComparer : IEqualityComparer<AttributeInfo>
        {
            public bool Equals(AttributeInfo x, AttributeInfo y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                // Two infos with the same names are equal even when they are different objects.
                return x.EntityName == y.EntityName && x.AttributeName == y.AttributeName;
            }

            public int GetHashCode(AttributeInfo obj)
            {
                // A null EntityName or AttributeName throws here, so both must be set before
                // Notify.
                return obj.EntityName.GetHashCode() ^ obj.AttributeName.GetHashCode();
            }
        }
    }
}
