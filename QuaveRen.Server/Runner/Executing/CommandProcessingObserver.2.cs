/*
 * Collects each attribute reported during command processing into a set. Two reports count as one
 * when their entity and attribute names match, so repeated notifications for the same attribute
 * leave a single entry.
 */
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Metadata;
using QuaveRen.DataModel.SemanticModeling.Extensibility;

namespace QuaveRen.Server.Runner.Executing
{
  public class CommandProcessingObserver : ICommandProcessingObserver
  {
    public CommandProcessingObserver()
    {
      AttributesInfo = new HashSet<AttributeInfo>(new AttributeInfoEqualityComparer());
    }

    public HashSet<AttributeInfo> AttributesInfo { get; private set; }

    public void Notify(AttributeInfo attributeInfo)
    {
      AttributesInfo.Add(attributeInfo);
    }

    private class AttributeInfoEqualityComparer : IEqualityComparer<AttributeInfo>
    {
      public bool Equals(AttributeInfo x, AttributeInfo y)
      {
        if (ReferenceEquals(x, y))
        {
          return true;
        }
        return x.EntityName == y.EntityName && x.AttributeName == y.AttributeName;
      }

      public int GetHashCode(AttributeInfo obj)
      {
        // XOR makes swapped entity and attribute names hash alike. That only causes a collision,
        // because Equals still compares each name to its own counterpart.
        return obj.EntityName.GetHashCode() ^ obj.AttributeName.GetHashCode();
      }
    }
  }
}
