/*
 * Builds tree nodes over a semantic model's entities: the root wraps a base entity, and each child
 * is reached through one of its roles. The view resolves a path string into a node by rebuilding
 * the chain of nodes from the root through the factory. It then lists either the root or that
 * node's children. Nodes are created anew on each call, and nothing is cached between lookups.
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
			if (baseEntity == null)
				throw new ArgumentNullException("baseEntity");
			_baseEntity = baseEntity;
		}

		public EntityHierarchyData Create()
		{
			return new EntityHierarchyData(_baseEntity);
		}

		public EntityHierarchyData Create(EntityHierarchyData parent, Role role)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (role == null)
				throw new ArgumentNullException("role");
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
			if (factory == null)
				throw new ArgumentNullException("factory");
			_factory = factory;
			_pathSeparator = new string(new [] {pathSeparator});
		}

		public EntityHierarchyData Seek(string viewPath)
		{
			if (!String.IsNullOrEmpty(viewPath))
				return CreateData(viewPath);
			return CreateData(BaseEntityPath);
		}

		/// <summary>
		/// For an empty path the result holds only the root node; otherwise it holds the children
		/// of the node the path names, not that node itself.
		/// </summary>
		public IEnumerable<EntityHierarchyData> Select(string viewPath)
		{
			var result = new List<EntityHierarchyData>();

			if (String.IsNullOrEmpty(viewPath))
				result.Add(CreateData(BaseEntityPath));
			else
				result.AddRange(CreateData(viewPath).Children);

			return result;
		}

		/// <summary>
		/// A path is the base-entity marker followed by role Ids, joined by the separator. With '/'
		/// as the separator, "&lt;BaseEntity&gt;/g1/g2" recurses on "&lt;BaseEntity&gt;/g1" and
		/// then on "&lt;BaseEntity&gt;", which yields the root. g1 is then looked up among the root
		/// entity's fields, and g2 among the fields of g1's related entity.
		/// </summary>
		private EntityHierarchyData CreateData(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentNullException("path");

			if (path == BaseEntityPath)
				return _factory.Create();

			var stringPath = path.Split(new [] {_pathSeparator}, StringSplitOptions.None);
			// A single segment other than the marker has no parent to resolve, and through the
			// recursion any path whose first segment is not the marker ends here.
			if (stringPath.Length <= 1)
				throw new InvalidOperationException("The path is incorrect.");

			var newPath = string.Join(_pathSeparator, stringPath, 0, stringPath.Length - 1);
			EntityHierarchyData parent = CreateData(newPath);
			// The last segment must parse as a Guid, and the field it names is cast to Role.
			var parentRole = (Role)parent.Entity.Fields.Find(new Guid(stringPath[stringPath.Length - 1]));

			return _factory.Create(parent, parentRole);
		}
	}

	internal class EntityHierarchyData
	{
		private const string BaseEntityPath = "<BaseEntity>";
		private readonly Entity _entity;
		private readonly EntityHierarchyData _parent;
		private readonly Role _parentRole;
		private readonly string _name;
		
		private class Comparer : IComparer<EntityHierarchyData>
		{
			public int Compare(EntityHierarchyData x, EntityHierarchyData y)
			{
				if (ReferenceEquals(x, y))
					return 0;
				if (x == null)
					return -1;
				if (y == null)
					return 1;

				// Null nodes sort first; names are compared with the culture-sensitive
				// String.Compare.
				return String.Compare(x._name, y._name);
			}
		}

		public EntityHierarchyData(Entity baseEntity)
		{
			if (baseEntity == null)
				throw new ArgumentNullException("baseEntity");
			_entity = baseEntity;
			_name = baseEntity.Name;
		}

		public EntityHierarchyData(EntityHierarchyData parent, Role role)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (role == null)
				throw new ArgumentNullException("role");
			_entity = role.RelatedEntity;
			_parent = parent;
			_parentRole = role;
			_name = role.Name;
		}

		public string Name { get { return _name; } }

		public IEnumerable<EntityHierarchyData> Children
		{
			get
			{
				List<EntityHierarchyData> result = new List<EntityHierarchyData>();
				// Gives one child per role of this node's entity, built anew on every read and
				// sorted by name.
				foreach (Role role in _entity.Roles)
					result.Add(new EntityHierarchyData(this, role));
				result.Sort(new Comparer());
				return result;
			}
		}

		public EntityHierarchyData Parent { get { return _parent; } }

		public string Path
		{
			// Holds only this node's own segment, the role Id or the marker for the root, not the
			// full path from the root.
			get { return _parentRole == null ? BaseEntityPath : _parentRole.Id.ToString(); }
		}

		public Entity Entity { get { return _entity; } }

		public Role ParentRole { get { return _parentRole; } }
	}
}
