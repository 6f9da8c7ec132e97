/*
 * Serves a tree of the semantic model to the client as JSON, one level per getItems callback. With
 * neither a path nor an entity id it returns the model's entities, sorted by name. Otherwise it
 * returns the roles reachable from the addressed node, filtered by IsPermittedRole, followed by
 * the node entity's attributes, filtered by AttributeFilter, with each attribute's variations
 * nested as children. Paths are joined with '/' and start with the placeholder "<BaseEntity>" for
 * the starting entity. When the entity id arrives only as the first path segment, it is swapped
 * for the placeholder before navigating and put back into the returned paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.CallbackContract;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[ToolboxItem(false)]
	internal sealed class EntityTree : CallbackableControl
	{
		#region Nested type: Command

		/// <summary>
		/// RenderScript registers this type with the client script, so the client uses the same
		/// command and argument names.
		/// </summary>
		[ClientStaticObject("SideWinder.EntityTree", "Command")]
		private static class Command
		{
			#region Nested type: ArgName

			public static class ArgName
			{
				#region Constants

				public const string Path = "path";
				public const string JsonData = "jsonData";
				public const string EntityId = "entityId";

				#endregion
			}

			#endregion

			#region Constants

			public const string GetItems = "getItems";

			#endregion
		}

		#endregion

		#region Constants

		/// <summary>
		/// Joins path segments and splits off the entity id at the front of a path.
		/// </summary>
		private const char PathSeparator = '/';

		#endregion

		#region Overrides

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.EntityTree.js"; }
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			WebResourceHelper.RegisterReflectingType(typeof(Command), Page.ClientScript);
			var commandClientName = WebResourceHelper.GetReflectingTypeClientName(typeof(Command));
			// Produces a client call of the form instance.initialize(commandClientName, ClientID).
			var method = new MethodInvoke(new Const { Value = InstanceName }, "initialize")
			{
				Parameters =
				{
					new Const { Value = commandClientName },
					new Const { Type = typeof(string), Value = ClientID }
				}
			};

			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(method), true);
		}

		#endregion

		#region Properties

		internal ISemanticModelProvider SemanticModelProvider { get; set; }
		public Predicate<Attribute> AttributeFilter { get; set; }
		public Predicate<Entity> EntityFilter { get; set; }
		public Predicate<Role> RoleFilter { get; set; }

		#endregion

		#region Callback methods

		internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			// Both arguments are read for every request; any command except getItems is rejected
			// with a FormatException.
			var path = GetRequestArgument(request, Command.ArgName.Path);
			var entityId = GetRequestArgument(request, Command.ArgName.EntityId);
			var command = request.CommandName;

			switch (command)
			{
				case Command.GetItems:
					{
						var json = GetItems(path, entityId);
						return new SuccessCallbackData
						{
							Values =
							{
								{Command.ArgName.JsonData, json}
							}
						};
					}
				default:
					throw new FormatException("The message format is not supported by the server.");
			}
		}

		#endregion

		#region Methods

		private string GetItems(string path, string entityId)
		{
			IEnumerable<TreeElement> data;
			// There are three cases. With an entity id, the path is relative to that entity.
			// Without one but with a path, the path's first segment is the entity id. With
			// neither, the model root is returned.
			if (string.IsNullOrEmpty(entityId))
			{
				if (!string.IsNullOrEmpty(path))
				{
					var splitData = path.Split(PathSeparator);
					if (splitData.Length > 0)
					{
						// For example, "G/R1/" becomes entity "G" and path "<BaseEntity>/R1/", and
						// trimming the trailing separator gives "<BaseEntity>/R1".
						entityId = splitData[0];
						path = path.Replace(entityId, "<BaseEntity>");
						if (path.Last() == PathSeparator)
						{
							path = path.Substring(0, path.Length - 1);
						}
					}
					data = GetEntityData(path, entityId).ToList();
					foreach (var element in data)
					{
						// Puts the real entity id back in place of the placeholder, so the
						// returned paths start with the id, like the paths GetModelData produces.
						Action<TreeElement> removeEntityId = elem => elem.Attribute.Path = elem.Attribute.Path.Replace("<BaseEntity>", entityId);
						removeEntityId(element);
						if (element.Children != null)
						{
							// Children from ToTreeElement come from a deferred Select. They are
							// copied into a list, rewritten and stored back, because otherwise a
							// later enumeration would rebuild them without the rewritten paths.
							List<TreeElement> list = element.Children.ToList();
							foreach (var elem in list)
							{
								removeEntityId(elem);
							}
							element.Children = list;
						}
					}
				}
				else
				{
					data = GetModelData();
				}
			}
			else
			{
				data = GetEntityData(path, entityId);
			}
			return SerializationExtension.ConvertToJson(data.ToArray());
		}

		private IEnumerable<TreeElement> GetEntityData(string path, string entityId)
		{
			// The entity id must parse as a Guid, and SemanticModelProvider must be set.
			var enumerable = new EntityHierarchicalDataSourceView(new EntityHierarchyDataFactory(SemanticModelProvider.SemanticModel.FindItem<Entity>(new Guid(entityId))), PathSeparator);

			if (String.IsNullOrEmpty(path))
			{
				// An empty path addresses the base entity itself.
				path = "<BaseEntity>";
			}

			List<TreeElement> elements = new List<TreeElement>();
			// Seek finds the node at the path, whose Entity supplies the attributes listed below;
			// Select yields the roles reachable from that node.
			var baseData = enumerable.Seek(path);
			var baseEntity = baseData.Entity;
			var entityData = enumerable.Select(path);
			foreach (var data in entityData.Where(IsPermittedRole))
			{
				elements.Add(new TreeElement
				{
					Data = data.Name,
					State = data.Children.Any() ? "closed" : string.Empty,
					Attribute = new TreeElementAttribute
					{
						Id = data.Name,
						Path = path + PathSeparator + data.Path,
						Type = "role-single",
						CssClass = data.Entity.Hidden || (data.ParentRole != null && data.ParentRole.Hidden) ? "hidden" : "normal"
					}
				});
			}
			// Attributes come after the roles in the result; each is converted with the same path
			// prefix.
			elements.AddRange(
				from attribute in SemanticModelDataSource.SelectAttributes(baseEntity, false)
				where AttributeFilter == null || AttributeFilter(attribute)
				select ToTreeElement(path + PathSeparator, attribute));

			return elements;
		}

		private IEnumerable<TreeElement> GetModelData()
		{
			// Each entity path ends in '/', so expanding the entity sends a path that GetItems
			// splits and then trims.
			var entities = SemanticModelProvider.SemanticModel.Entities
				.Where(e => EntityFilter == null || EntityFilter(e))
				.OrderBy(e => e.Name).Select(entity => new TreeElement
				{
					Data = entity.Name,
					State = "closed",
					Attribute = new TreeElementAttribute
					{
						Id = entity.Id.ToString(),
						Path = entity.Id + @"/",
						Type = "role-single",
						CssClass = entity.Hidden ? "hidden" : "normal"
					}
				}).ToList();
			return entities;
		}

		/// <summary>
		/// Builds one node from an attribute, typed as "attribute-", then "aggregate-" for
		/// aggregates, then the lower-cased data type name. Filtered variations become children
		/// with the same prefix, so a variation's path is prefix plus its own id, not nested under
		/// the parent. A node is "closed" if any variation passes the filter, and "leaf" otherwise.
		/// </summary>
		private TreeElement ToTreeElement(string prefix, Attribute attribute)
		{
			Attribute[] variations = null;
			if (attribute.Variations != null && attribute.Variations.Count > 0)
			{
				variations = attribute.Variations.Where(variation => AttributeFilter == null || AttributeFilter(variation)).ToArray();
			}

			var hasChildren = variations != null && variations.Length > 0;
			var element = new TreeElement
			{
				Data = attribute.Name,
				State = hasChildren ? "closed" : "leaf",
				Attribute = new TreeElementAttribute
				{
					Id = attribute.Id.ToString(),
					Path = prefix + attribute.Id,
					Type = "attribute-" + (attribute.IsAggregate ? "aggregate-" : string.Empty) + attribute.DataType.ToString().ToLower(),
					Name = attribute.Name,
					CssClass = attribute.Hidden ? "hidden" : "normal"
				},
			};
			if (hasChildren)
			{
				element.Children = variations.Select(x => ToTreeElement(prefix, x));
			}
			return element;
		}

		/// <summary>
		/// A set RoleFilter replaces the default rule entirely. The default admits only ManyToOne
		/// and OneToOne roles.
		/// </summary>
		private bool IsPermittedRole(EntityHierarchyData data)
		{
			var role = data.ParentRole;
			if (RoleFilter != null)
			{
				return RoleFilter(role);
			}
			return role.Cardinality == Cardinality.ManyToOne || role.Cardinality == Cardinality.OneToOne;
		}

		#endregion
	}
}
