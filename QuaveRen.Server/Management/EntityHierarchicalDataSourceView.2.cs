/*
 * Turns a path into a chain of hierarchy nodes rooted at a base entity. Each segment after the
 * base marker is a role identifier, and segments are joined by a separator character. The view
 * resolves a path by building the parent node from all but the last segment, then finding the last
 * segment as a role Guid among the parent entity's fields. The factory creates the node. An empty
 * path or the base marker gives the root node. Each node lists its children from its entity's
 * roles, sorted by name.
 */
using System;
using System.Collections.Generic;

using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management
{
  internal sealed class EntityHierarchyDataFactory : IHierarchyDataFactory
  {
    private readonly Entity _baseEntity;

    public EntityHierarchyDataFactory(Entity baseEntity)
    {
      if (baseEntity == null) throw new ArgumentNullException("baseEntity");
      _baseEntity = baseEntity;
    }

    public EntityHierarchyData Create()
    {
      return new EntityHierarchyData(_baseEntity);
    }

    public EntityHierarchyData Create(EntityHierarchyData parent, Role role)
    {
      if (parent == null) throw new ArgumentNullException("parent");
      if (role == null) throw new ArgumentNullException("role");

      return new EntityHierarchyData(parent, role);
    }
  }

  internal sealed class EntityHierarchicalDataSourceView
  {
    internal const string BaseEntityPath = "<BaseEntity>";

    private readonly IHierarchyDataFactory _factory;

    private readonly string _pathSeparator;

    public EntityHierarchicalDataSourceView(IHierarchyDataFactory factory, char pathSeparator)
    {
      if (factory == null) throw new ArgumentNullException("factory");
      _factory = factory;
      // Stored as a one-character string because the Split and Join overloads used below take
      // strings.
      _pathSeparator = new string(pathSeparator, 1);
    }

    public EntityHierarchyData Seek(string viewPath)
    {
      // Unlike Select, this returns the node itself; an empty path resolves to the root.
      return string.IsNullOrEmpty(viewPath) ? CreateData(BaseEntityPath) : CreateData(viewPath);
    }

    public IEnumerable<EntityHierarchyData> Select(string viewPath)
    {
      var result = new List<EntityHierarchyData>();

      if (string.IsNullOrEmpty(viewPath)) 
      {
          result.Add(CreateData(BaseEntityPath));
      }
      else
      {
          // A non-empty path yields the resolved node's children, not the node.
          result.AddRange(CreateData(viewPath).Children);
      }

      return result;
    }

    private EntityHierarchyData CreateData(string path)
    {
      if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

      if (path == BaseEntityPath) return _factory.Create();

      // With None, empty segments are kept; for separator '/', "<BaseEntity>/{guid}" gives two
      // segments and its parent path "<BaseEntity>" resolves to the root.
      var pathSegments = path.Split(new[] { _pathSeparator }, StringSplitOptions.None);
      // A single segment that is not the base marker has no parent to resolve against.
      if (pathSegments.Length <= 1) throw new InvalidOperationException("The path is incorrect.");

      var parentPath = string.Join(_pathSeparator, pathSegments, 0, pathSegments.Length - 1);
      var parent = CreateData(parentPath);
      // The last segment must parse as a Guid, otherwise the Guid constructor throws a
      // FormatException.
      var role = (Role)parent.Entity.Fields.Find(new Guid(pathSegments[pathSegments.Length - 1]));
      return _factory.Create(parent, role);
    }
  }

  internal class EntityHierarchyData
  {
    private const string BaseEntityPath = "<BaseEntity>";

    private readonly Entity _entity;

    private readonly EntityHierarchyData _parent;

    private readonly Role _parentRole;

    private readonly string _name;

    public EntityHierarchyData(Entity baseEntity)
    {
      if (baseEntity == null) throw new ArgumentNullException("baseEntity");

      _entity = baseEntity;
      _name = baseEntity.Name;
    }

    public EntityHierarchyData(EntityHierarchyData parent, Role role)
    {
      if (parent == null) throw new ArgumentNullException("parent");
      if (role == null) throw new ArgumentNullException("role");

      _entity = role.RelatedEntity;
      _parent = parent;
      _parentRole = role;
      _name = role.Name;
    }

    private class Comparer : IComparer<EntityHierarchyData>
    {
      public int Compare(EntityHierarchyData x, EntityHierarchyData y)
      {
        // Nulls sort first; names are compared with the current culture.
        if (ReferenceEquals(x, y)) 
          return 0;
        if (x == null)
          return -1;
        if (y == null)
          return 1;

        return string.Compare(x._name, y._name);
      }
    }

    public string Name
    {
      get { return _name; }
    }

    public IEnumerable<EntityHierarchyData> Children
    {
      get
      {
        // Nodes are rebuilt on every access, so repeated reads return new instances.
        var roles = new List<EntityHierarchyData>();
        foreach (var role in _entity.Roles)
        {
          roles.Add(new EntityHierarchyData(this, role));
        }
        roles.Sort(new Comparer());

        return roles;
      }
    }

    public EntityHierarchyData Parent
    {
      get { return _parent; }
    }

    public string Path
    {
      get
      {
        // Only the last segment of the path is returned: the role Id for a child, or the base
        // marker for the root.
        return _parentRole != null ? _parentRole.Id.ToString() : BaseEntityPath;
      }
    }

    public Entity Entity
    {
      get { return _entity; }
    }

    public Role ParentRole
    {
      get { return _parentRole; }
    }
  }
}
