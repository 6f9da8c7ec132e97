/*
 * Server control behind a category tree whose client script calls the Command methods to add,
 * read, rename or move, and delete tags. OnInit loads the tree template and adds an add/edit
 * dialog and a removal confirmation dialog, and RenderScript passes their instance names and the
 * view-mode flag to the client initialize call. Most commands open a fresh document session from
 * ServiceFactory. UpdateTag instead patches the tag through the REST storage client. Deleting a
 * tag detaches it from its parent and then removes its whole subtree, depth first.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Client;
using TeslaDb.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Management.Controls
{
	[Script("QuaveRen.Server.Management.Resources.Scripts.knockout.extensions.js")]
	[ToolboxItem(false)]
	public sealed class TagTree : CommandBasedCallbackableControl
	{
		private readonly bool _viewMode;
		private AddEditCategoryDialog _addEditCategoryDialog;
		private ConfirmationDialog _removeDialog;

		public TagTree()
			: this(false)
		{ }

		/// <summary>
		/// viewMode is only forwarded to the client script as a lowercase "true" or "false" string;
		/// the server commands do not check it.
		/// </summary>
		public TagTree(bool viewMode)
		{
			_viewMode = viewMode;
		}

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.TagTree.js"; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			var template = new TemplateContainer();
			new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.TagTree.ascx")).InstantiateIn(template);
			_addEditCategoryDialog = new AddEditCategoryDialog();
			_removeDialog = new ConfirmationDialog();
			Controls.Add(template);
			Controls.Add(_addEditCategoryDialog);
			Controls.Add(_removeDialog);
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			var initializer = new MethodInvoke(new Const {Value = InstanceName}, "initialize")
			{
				Parameters =
				{
					new Const {Value = _addEditCategoryDialog.InstanceName},
					new Const {Value = _removeDialog.InstanceName},
					new Const {Value = _viewMode.ToString().ToLowerInvariant()}
				}
			};
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initializer), true);
		}

		protected override string ToJson(object result)
		{
			// Command results are serialized with Json.NET defaults before they are returned to
			// the client callback.
			return JsonConvert.SerializeObject(result);
		}

		private static IDocumentSession CreateClient()
		{
			return ServiceFactory.Get<IDocumentSession>();
		}

		/// <summary>
		/// Copies the envelope's id, version, value and audit fields into an anonymous object, so
		/// the serializer sees plain properties.
		/// </summary>
		private static object ToSerializableObject<T>(IDocumentEnvelope<T> doc)
		{
			return new
			{
				Id = doc.Id,
				Version = doc.Version,
				Value = doc.Value,
				Created = doc.Created,
				CreatedBy = doc.CreatedBy,
				Modified = doc.Modified,
				ModifiedBy = doc.ModifiedBy,
				Comment = doc.Comment,
			};
		}

		[Command]
		internal void AddTag(string parentId, string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			using (var client = CreateClient())
			{
				// Tags created here are always flagged IsSystem.
				var tag = new Tag {Name = name, IsSystem = true};
				// The tag goes through a JObject so ParentTags can be written as a raw JSON array
				// holding the parent id, which the typed Tag is not given here.
				var jsonTag = JObject.FromObject(tag);

				if (!string.IsNullOrEmpty(parentId))
				{
					jsonTag["ParentTags"] = new JArray(parentId);
				}
				// The untyped "tags" collection stores the JSON as is; the returned id is then
				// shared under the typed Tag collection's name.
				var id = client.GetCollection("tags").Add(jsonTag, "");
				var collectionName = client.GetCollection<Tag>().Name;
				client.Share(collectionName, id);
			}
		}

		[Command]
		internal void DeleteTag(string tagId, string parentId)
		{
			if (string.IsNullOrEmpty(tagId))
			{
				throw new ArgumentNullException("tagId");
			}

			using (var client = CreateClient())
			{
				if (!string.IsNullOrEmpty(parentId))
				{
					// LoadTag throws when the parent is missing, so nothing has been deleted yet
					// when that happens.
					var parent = client.LoadTag(parentId).Value;

					parent.ChildTags = parent.ChildTags
						.Where(x => x != (DocumentId)tagId)
						.ToArray();

					// The parent is rewritten without the deleted id before the subtree is
					// removed, so it keeps no reference to a tag that no longer exists.
					client.Update(parentId, parent);
				}

				DeleteSubtree(tagId);
			}
		}

		private static void DeleteSubtree(string tagId)
		{
			if (string.IsNullOrEmpty(tagId))
			{
				throw new ArgumentNullException("tagId");
			}
			using (var client = CreateClient())
			{
				// Children are deleted before their parent. For a tree A to B to C, C is deleted
				// first, then B, then A, and each level opens its own session.
				var tag = client.LoadTag(tagId).Value;
				foreach (var id in tag.ChildTags ?? Enumerable.Empty<DocumentId>())
				{
					DeleteSubtree((string)id);
				}
				client.Delete<Tag>(tagId);
			}
		}

		[Command]
		[return: CommandParameter("Tag")]
		internal Tag GetTag(string tagId)
		{
			using (var client = CreateClient())
			{
				return client.LoadTag(tagId).Value;
			}
		}

		[Command]
		internal void UpdateTag(string tagId, string newName, string oldParentId, string newParentId)
		{
			if (string.IsNullOrEmpty(tagId))
			{
				throw new ArgumentNullException("tagId");
			}
			// Only a direct self-parent is rejected here; deeper cycles are not checked.
			if (string.Equals(tagId, newParentId))
			{
				throw new ArgumentException(string.Format("Category '{0}' can not be parent of itself", tagId));
			}
			using (var storageClient = ServiceFactory.Get<RestStorageClient>())
			{
				var client = storageClient.RestClient;
				var url = string.Join("/", "tags", tagId);
				// PATCH tags/{tagId} sends the new name and a single-element ParentTags array, so
				// the tag ends up with exactly one parent, newParentId.
				client.Patch(url, new {Name = newName, ParentTags = new[] {newParentId}});
			}
		}
	}
}
