/*
 * Serves a lazily expanded tree of a semantic model to a client script over callbacks.
 * RenderScript registers the Command constants and emits a call to the client object's initialize
 * method, passing their client type name and this control's ClientID. Each later getItems callback
 * reaches DoCallbackAction, which passes the path and entity id to GetItems. GetItems picks one
 * level of data (the root entities, or the roles and attributes under a path inside one entity)
 * and serializes the resulting TreeElement nodes to JSON. SemanticModelProvider must be set before
 * a callback arrives. A null filter admits everything, except for roles, which then fall back to a
 * single-cardinality rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Management.Controls.CallbackContract;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	[ToolboxItem(false)]
	internal sealed class EntityTree : CallbackableControl
	{
		#region Client part

		/// <summary>
		/// Client part for EntityTree.
		/// </summary>
		[ClientStaticObject("SideWinder.EntityTree", "Command")]
		private static class Command
		{
			#region Constants

			#region Commands

			public const string GetItems = "getItems";

			#endregion

			#region Command Arguments

			public static class ArgName
			{
				public const string Path = "path";
				public const string JsonData = "jsonData";
				public const string EntityId = "entityId";
			}

			#endregion

			#endregion
		}

		#endregion

		#region Constants

		/// <summary>
		/// Separates path segments; a path's first segment is an entity id, and the hierarchy data
		/// source is given this same separator.
		/// </summary>
		private const char PathSeparator = '/';

		#endregion

		#region Properties

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.EntityTree.js"; }
		}

		internal ISemanticModelProvider SemanticModelProvider { get; set; }

		public Predicate<Attribute> AttributeFilter { get; set; }

		public Predicate<Entity> EntityFilter { get; set; }

		public Predicate<Role> RoleFilter { get; set; }

		#endregion

		#region Implementation

		/// <summary>
		/// Both arguments are read before dispatch; any command name other than getItems raises
		/// FormatException.
		/// </summary>
		internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			string path = GetRequestArgument(request, Command.ArgName.Path);
			string entityId = GetRequestArgument(request, Command.ArgName.EntityId);

			switch (request.CommandName)
			{
				case Command.GetItems:
					string jsonData = GetItems(path, entityId);
					return new SuccessCallbackData
					{
						Values = { {Command.ArgName.JsonData, jsonData} }
					};

				default:
					throw new FormatException("The message format is not supported by the server.");
			}
		}

		protected override void RenderScript()
		{
			base.RenderScript();

			// register client types reflection data
			WebResourceHelper.RegisterReflectingType(typeof(Command), Page.ClientScript);

			// initialize variables
			string commandType = WebResourceHelper.GetReflectingTypeClientName(typeof(Command));

			// Builds the client call InstanceName.initialize(commandType, ClientID), with ClientID
			// given an explicit string type.
			MethodInvoke initializeExpression = new MethodInvoke(
				new Const { Value = InstanceName }, "initialize")
			{
				Parameters =
				{
					new Const { Value = commandType },
					new Const { Type = typeof(string), Value = ClientID }
				}
			};

			// build and register control initialization code
			Page.ClientScript.RegisterClientScriptBlock(
				GetType(), InstanceName + "_initialize", ScriptWriter.Write(initializeExpression), true);
		}

		#endregion
        
		#region Data generation
		/// <summary>
		/// Chooses the level to return. An entity id means expanding path inside that entity; no id
		/// but a path means the path starts with the entity id; neither means the model root.
		/// Example: path "G/R1/" with no id gives entityId "G" and path "&lt;BaseEntity&gt;/R1".
		/// </summary>
		private string GetItems(string path, string entityId)
		{
			IEnumerable<TreeElement> result;

			if (string.IsNullOrEmpty(entityId))
			{
				if (!string.IsNullOrEmpty(path))
				{
					string[] parts = path.Split(PathSeparator);
					if (parts.Length > 0)
					{
						entityId = parts[0];
						// Swaps the entity id for the placeholder the data source treats as its
						// root; a trailing separator, as on the root paths built by GetModelData,
						// is then dropped.
						path = path.Replace(entityId, "<BaseEntity>");
						if (path.Last() == PathSeparator)
						{
							path = path.Substring(0, path.Length - 1);
						}
					}
					// Materialized so that the path rewrite below changes the same objects that
					// get serialized.
					result = GetEntityData(path, entityId).ToList();

					// Restores the entity id in returned paths, e.g. "<BaseEntity>/R1/A" becomes
					// "G/R1/A", so the client can send them back without a separate id.
					Action<TreeElement> changePaths = elem => elem.Attribute.Path = elem.Attribute.Path.Replace("<BaseEntity>", entityId);
					foreach (TreeElement element in result)
					{
						changePaths(element);
						if (element.Children != null)
						{
							// Children built by ToTreeElement are a lazy Select, so they are
							// copied into a list first; otherwise the rewrite would be lost when
							// serialization enumerates them again. Only top-level elements and
							// their direct children are rewritten.
							List<TreeElement> children = element.Children.ToList();
							foreach (TreeElement child in children)
							{
								changePaths(child);
							}
							element.Children = children;
						}
					}
				}
				else
				{
					// With neither id nor path, the root level is returned: every entity passing
					// EntityFilter.
					result = GetModelData();
				}
			}
			else
			{
				result = GetEntityData(path, entityId);
			}

			return result.ToArray().ConvertToJson();
		}

		/// <summary>
		/// new Guid throws FormatException when entityId is not a GUID. The result lists the
		/// permitted roles under path first, then the attributes of the entity that path leads to.
		/// </summary>
		private IEnumerable<TreeElement> GetEntityData(string path, string entityId)
		{
			var entity = SemanticModelProvider.SemanticModel.FindItem<Entity>(new Guid(entityId));

			var factory = new EntityHierarchyDataFactory(entity);
			var dataSource = new EntityHierarchicalDataSourceView(factory, PathSeparator);

			if (string.IsNullOrEmpty(path))
			{
				path = "<BaseEntity>";
			}
            var result = new List<TreeElement>();

            // Seek finds the entity at the end of path; its attributes, not those of the base
            // entity, are listed after the roles.
            var prevEntity = dataSource.Seek(path).Entity;
			foreach (EntityHierarchyData data in dataSource.Select(path).Where(IsPermittedRole))
			{
                // Each role node's path appends the data path to the request path. It gets the
                // "hidden" class when its entity or its parent role is hidden, and is "closed"
                // only when it has children.
                result.Add(new TreeElement
                {
                    Data = data.Name,
                    State = data.Children.Any() ? "closed" : string.Empty,
                    Attribute = new TreeElementAttribute
                    {
                        Id = data.Name,
                        Path = $"{path}/{data.Path}",
                        Type = "role-single",
	                    CssClass = data.Entity.Hidden || (data.ParentRole != null && data.ParentRole.Hidden) ? "hidden" : "normal" 
                    }
                });
            }
			var relations = SemanticModelDataSource.SelectAttributes(prevEntity, false).Where(attribute => AttributeFilter == null ||
					AttributeFilter(attribute));
            // Attributes get the prefix path + '/', so an attribute's path is the role path
            // followed by the attribute id.
            result.AddRange(relations.Select(attribute => ToTreeElement(path + '/', attribute)));
			return result;
		}

		/// <summary>
		/// Entities passing EntityFilter, sorted by name. Each path is the id plus a trailing
		/// separator, which GetItems strips when the client asks to expand it.
		/// </summary>
		private IEnumerable<TreeElement> GetModelData()
		{
			var entities = SemanticModelProvider.SemanticModel.Entities.Where(e => EntityFilter == null || 
					EntityFilter(e)).OrderBy(e => e.Name).Select(entity => 
						new TreeElement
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
						});

			return entities.ToList();
		}

		/// <summary>
		/// Recursively builds an attribute node. Filtered variations become children with the same
		/// prefix, so their paths do not include the parent attribute id. Type example: an
		/// aggregate with DataType Number gives "attribute-aggregate-number".
		/// </summary>
		private TreeElement ToTreeElement(string prefix, Attribute attribute)
		{
			Attribute[] children = null;

			if (attribute.Variations != null && attribute.Variations.Count > 0)
			{
				children = attribute.Variations.Where(variation => AttributeFilter == null || 
					AttributeFilter(variation)).ToArray();
			}
			bool containsChildren = children != null && children.Length > 0;

			TreeElement result = new TreeElement
			{
				Data = attribute.Name,
				State = containsChildren ? "closed" : "leaf",
				Attribute = new TreeElementAttribute
				{
					Id = attribute.Id.ToString(),
					Path = prefix + attribute.Id,
					Type = "attribute-" + (attribute.IsAggregate ? "aggregate-" : string.Empty) + attribute.DataType.ToString().ToLower(),
					Name = attribute.Name,
					CssClass = attribute.Hidden ? "hidden" : "normal"
				}
			};
			if (containsChildren)
			{
				// Deferred, so child nodes are built anew each time this sequence is enumerated.
				result.Children = children.Select(x => ToTreeElement(prefix, x));
			}

			return result;
		}

		/// <summary>
		/// RoleFilter, when set, fully replaces the default rule, which admits only roles with
		/// ZeroOrOne or ExactlyOne cardinality.
		/// </summary>
		private bool IsPermittedRole(EntityHierarchyData data)
		{
			Role role = data.ParentRole;
			return RoleFilter != null ? RoleFilter(role) : 
				role.Cardinality == Cardinality.ZeroOrOne || role.Cardinality == Cardinality.ExactlyOne;
		}
		#endregion
	}

	/// <summary>
	/// Tree node sent to the client. The DataMember names set the serialized keys, and
	/// EmitDefaultValue keeps a null children member in the output.
	/// </summary>
	[DataContract]
	internal class TreeElement
	{
		[DataMember(Name = "data")]
		public string Data { get; set; }

		[DataMember(Name = "state")]
		public string State { get; set; }

		[DataMember(Name = "attr")]
		public TreeElementAttribute Attribute { get; set; }

		[DataMember(Name = "children", EmitDefaultValue = true)]
		public IEnumerable<TreeElement> Children { get; set; }
	}

	[DataContract]
	internal class TreeElementAttribute
	{
		[DataMember(Name = "rel")]
		public string Type { get; set; }

		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "path")]
		public string Path { get; set; }

		[DataMember(Name = "attributeName")]
		public string Name { get; set; }

		[DataMember(Name = "class")]
		public string CssClass { get; set; }
	}
}
