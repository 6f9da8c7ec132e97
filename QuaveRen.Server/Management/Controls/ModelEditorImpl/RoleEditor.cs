/*
 * Server-side web control that builds the dialog for creating or editing a role, which is a named
 * link from one entity of the semantic model to another through a relation whose source and target
 * columns are paired by position. Client script reaches the control through Command-marked
 * methods: loadContent renders the role properties and relation editor, loadRelation renders a
 * named relation, and loadColumns renders one column list. The create and add commands validate
 * input, find, reuse or insert a relation, and then update the role in place or remove and re-add
 * it. Markup is built as WebControls and turned into strings by GetHtml, with parts marked by a
 * "cid" attribute instead of server IDs. Each model change is reported through ModelUpdated.
 */
namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	using System;
	using System.Linq;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Collections.Generic;

	using QuaveRen.DataModel.SemanticModeling.Definition;

	using QuaveRen.DataModel.RelationalProvider.Definition;
	using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
	using QuaveRen.Server.Management.Data;
	using QuaveRen.Server.Management.Resources;
	using QuaveRen.Server.Management.Servicing;

	using Dialog = QuaveRen.Server.Management.Controls.Dialog;
	using Label = System.Web.UI.WebControls.Label;
	using ListItem = System.Web.UI.WebControls.ListItem;
	using TextBox = System.Web.UI.WebControls.TextBox;
	using Unit = System.Web.UI.WebControls.Unit;
	using UnitType = System.Web.UI.WebControls.UnitType;
	using Table = System.Web.UI.WebControls.Table;
	using RelationalTable = QuaveRen.DataModel.RelationalProvider.Definition.Table;

	[System.ComponentModel.ToolboxItem(false)]
	public sealed class RoleEditor : CommandBasedCallbackableControl, IStatusProvider
	{
		/// <summary>
		/// Name of the marker attribute. Elements rendered into strings by GetHtml carry one of the
		/// CustomId values under this name.
		/// </summary>
		private const String Cid = "cid";

		/// <summary>
		/// Read on every use through Model, so each command works on the provider's current model
		/// rather than one captured at construction.
		/// </summary>
		private readonly ISemanticModelProvider _semanticModelProvider;

		private SelectRelationDialog _selectRelationDialog;
		private Dialog _dialog;

		private SemanticModel Model { get { return _semanticModelProvider.SemanticModel; } }

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.RoleEditor.js"; }
		}

		public string SelectRelationImageUrl { get; set; }

		/// <summary>
		/// Construction requires a provider, and a null one is rejected at once because every
		/// command reads the model through it.
		/// </summary>
		internal RoleEditor(ISemanticModelProvider semanticModelProvider)
		{
			if (semanticModelProvider == null)
				throw new ArgumentNullException("semanticModelProvider");
			_semanticModelProvider = semanticModelProvider;
		}

		/// <summary>
		/// Raised by UpdateModel, either with the current Model after an in-place rename or with
		/// the model returned by SemanticModelDataSource.InsertRole.
		/// </summary>
		public event EventHandler<ParametrizedEventArgs<SemanticModel>> ModelUpdated;

		/// <summary>
		/// Set by LoadContentCommand and read by CreateContent; it must hold a GUID string of an
		/// existing entity by the time content is built.
		/// </summary>
		private String EntityId { get; set; }

		/// <summary>
		/// An empty value means a new role, so CreateProperties leaves the name and description
		/// boxes empty.
		/// </summary>
		private String RoleId { get; set; }

		/// <summary>
		/// Child controls are created here so the dialog and the select-relation dialog exist
		/// before RenderScript reads their instance names and client IDs.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// The OK button calls the client instance's onOkButtonClick; the content is one empty
			// panel marked DialogContent.
			_dialog = new Dialog
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
				CloseButtonTitle = SR.DialogButton_Close,
				Width = 500,
				Height = 400,
				Title = SR.RoleEditor_NewRelationTitle,
				Buttons = { new DialogButton { Name = SR.DialogButton_Ok, Handler = InstanceName + ".onOkButtonClick()" } },
				Content = new Template(x =>
				{
					var dialogContent = new Panel { CssClass = Css.Main };
					dialogContent.Attributes.Add(Cid, CustomId.DialogContent);
					x.Controls.Add(dialogContent);
				})
			};

			Controls.Add(_dialog);
			// The dialog's status bar becomes the listener exposed to the client as
			// StatusListener.
			Listener = _dialog.StatusBar;

			_selectRelationDialog = new SelectRelationDialog(_semanticModelProvider);
			Controls.Add(_selectRelationDialog);
			// Only error states are shown in the status bar.
			_dialog.StatusBar.VisibleStates = new[] { StatusListenerState.Error };
		}

		#region Rendering

		/// <summary>
		/// Emits one client call, roughly instance.initialize(dialogInstanceName, "dialogClientId",
		/// selectRelationDialogExpression), so the client instance can reach both dialogs.
		/// </summary>
		protected override void RenderScript()
		{
			base.RenderScript();
			var instance = new Const
			{
				Value = InstanceName
			};
			var invokeMethod = new MethodInvoke(instance, "initialize")
			{
				Parameters =
				{
					new Const { Value = _dialog.InstanceName },
					new Const { Type = typeof(string), Value = _dialog.ClientID },
					ScriptExpressionDslExtension.ToExpression(_selectRelationDialog)
				}
			};
			// The key is made from InstanceName, so two editors on one page register separate
			// blocks, while a repeat for the same instance is added once.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(invokeMethod), true);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The pending attribute is attached to the next tag the base class writes, so it must
			// be added before base.Render.
			writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
			base.Render(writer);
		}

		#endregion

		#region Commands

		[Command("loadContent")]
		[return: CommandParameter("data")]
		internal String LoadContentCommand(String entityId, String roleId)
		{
			// Both IDs are stored before CreateContent runs, because CreateContent reads them from
			// these properties instead of taking parameters.
			EntityId = entityId;
			RoleId = roleId;
			return GetHtml(CreateContent());
		}

		[Command("loadRelation")]
		[return: CommandParameter("data")]
		internal String LoadRelationCommand(String relationName, String entityId)
		{
			// IDs are cleared so later content isn't built for an earlier role.
			EntityId = String.Empty;
			RoleId = String.Empty;
			var dataSourceView = (RelationalDataSourceView) Model.DataSourceView;
			// Relations already in the data source view are matched first by exact name.
			var relation = dataSourceView.Relations.FirstOrDefault(x => x.Name == relationName);
			RelationContract relationContract = null;
			if (relation != null)
			{
				relationContract = RelationContract.CreateFromRelation(relation);
			}else
			{
            	// Fallback: the entity is resolved by GUID, its bound table is looked up, and the
            	// name is matched among the candidate relations RelationsDataSource offers for
            	// that table.
            	var entity = Model.Entities.Find(new Guid(entityId));
            	var table = dataSourceView.Tables.Find(entity.Binding.Name);
				relationContract = RelationsDataSource.SelectRelations(dataSourceView, table).FirstOrDefault(x => x.Name == relationName);
			}
			
			if (relationContract == null)
			{
				// An unknown name yields an empty string rather than an error.
				return string.Empty;
			}

			// Throws InformationException naming the missing table or columns instead of rendering
			// a partial editor.
			ValidateRelationContract(relationContract);

			// A null entity makes CreateRelationEditor read-only, so the relation is shown as
			// labels.
			return GetHtml(CreateRelationEditor(null, relationContract));
		}

		[Command("loadColumns")]
		[return: CommandParameter("data")]
		internal String LoadColumnsCommand(String entityId)
		{
			// Passing null as the selected column gives a list with a leading blank item, so
			// nothing is preselected.
			if (!String.IsNullOrEmpty(entityId))
				return BuildColumnSelector(entityId, null);
			return String.Empty;
		}

		[Command("create")]
		internal void CreateRoleCommand(String name, String description, String baseData, String relatedData, String roleId, out Boolean nochanges)
		{
			nochanges = false;
			CheckName(name);
			CheckDescription(description);

			// Expected shape is "[tableId::$col$col$]". For example, "[T::$A$B]" gives tableId "T"
			// and the columnId captures "A" and "B", because the repeated group keeps one capture
			// per column and "$" or "]" ends each one.
			var tableRegex = new Regex(@"\[(?<tableId>.*)::(\$*(?<columnId>[^\$\]]+))*\$*\]");
			var baseMatch = tableRegex.Match(baseData);
			var relatedMatch = tableRegex.Match(relatedData);
			if (!baseMatch.Success || !relatedMatch.Success)
				throw new FormatException("The message format is not supported by the server.");
			
			// Despite the group name, each value is parsed as a GUID and looked up as an entity.
			var baseTableId = baseMatch.Groups["tableId"].Value;
			var relatedTableId = relatedMatch.Groups["tableId"].Value;
			if (String.IsNullOrEmpty(baseTableId) || String.IsNullOrEmpty(relatedTableId))
				throw new Exception("Both the base and the related entities must be selected.");

			var baseColumns = baseMatch.Groups["columnId"].Captures.Cast<Capture>().Select(x => x.Value).Where(x => x.Length > 0).ToArray();
			var relatedColumns = relatedMatch.Groups["columnId"].Captures.Cast<Capture>().Select(x => x.Value).Where(x => x.Length > 0).ToArray();

			// Columns are paired by position, so both sides need at least one and the same count.
			var columnsCount = baseColumns.Length;
			var relatedColumnsCount = relatedColumns.Length;
			if (columnsCount == 0 || relatedColumnsCount == 0)
				throw new Exception("At least one column must be selected.");

			if (columnsCount != relatedColumnsCount)
				throw new Exception("The same count of columns must be selected.");

			// An existing role keeps its identity only when its relation still runs from the base
			// entity to the related entity in that direction with the same ordered columns; in
			// that case just the name and description are written.
			Role role = String.IsNullOrEmpty(roleId) ? null : Model.FindItem<Role>(new Guid(roleId));
			if (role != null)
			{
				var relation = role.GetRelation();
				var sourceEntity = GetSourceEntity(relation);
				var targetEntity = GetTargetEntity(relation);
				if (relation != null && sourceEntity != null &&sourceEntity.Id == new Guid(baseTableId) &&
				    targetEntity != null && targetEntity.Id == new Guid(relatedTableId) && IsRelationColumns(relation, baseColumns, relatedColumns))
				{
					// nochanges is true when the name and description were also unchanged.
					nochanges = !UpdateRole(role, name, description);
					return;
				}
				// Otherwise the old role is removed before the uniqueness check, so its own former
				// name doesn't count as a clash.
				role.Remove();
			}

			var baseEntity = Model.FindItem<Entity>(new Guid(baseTableId));
			var relatedEntity = Model.FindItem<Entity>(new Guid(relatedTableId));
			CheckRoleNameUniqueness(baseEntity, name);
			
			var dataSourceView = (RelationalDataSourceView)Model.DataSourceView;
			// Reuses a relation whose source table is the base entity's table, whose destination
			// table is the related entity's table, and whose columns match in order.
			var binding = dataSourceView.Relations.FirstOrDefault(x => IsEntityTable(baseEntity, x.SourceTable) && IsEntityTable(relatedEntity, x.DestinationTable) && IsRelationColumns(x, baseColumns, relatedColumns));
			string relationName;
			if (binding != null)
			{
				relationName = binding.Name;
			}
			else
			{
				// Example: base "Order" with columns ["CustomerId"] and related "Customer" with
				// ["Id"] gives "Order_CustomerId_Customer_Id". The column values are DB names
				// taken from the list item values.
				relationName = baseEntity.Name + "_" + String.Join("_", baseColumns) + "_" + relatedEntity.Name + "_" + String.Join("_", relatedColumns);
				RelationsDataSource.InsertLogicalRelation(Model, baseEntity.Binding.Name, baseColumns, relatedEntity.Binding.Name, relatedColumns, relationName, description);
			}

			// roleId is null because any old role was handled above, so AddRole only inserts.
			AddRole(baseTableId, relatedTableId, relationName, name, description, null, out nochanges);
		}

		[Command("add")]
		internal void AddRoleCommand(String name, String description, String sourceId, String targetId, String relation, String roleId, out Boolean nochanges)
		{
			// Unlike CreateRoleCommand, the relation arrives by name, such as one chosen in the
			// select-relation dialog.
			AddRole(sourceId, targetId, relation, name, description, roleId, out nochanges);
		}

		/// <summary>
		/// Shared by both commands. It validates the text, keeps or removes an existing role, makes
		/// sure the named relation exists in the view, then inserts the role and raises
		/// ModelUpdated.
		/// </summary>
		private void AddRole(String baseEntityId, String targetEntityId, String binding, String name, String description, String roleId, out Boolean nochanges)
		{
			nochanges = false;
			CheckName(name);
			CheckDescription(description);

			var role = String.IsNullOrEmpty(roleId) ? null : Model.FindItem<Role>(new Guid(roleId));
			if (role != null)
			{
				var relation = role.GetRelation();

				var sourceEntity = GetSourceEntity(relation);
				var targetEntity = GetTargetEntity(relation);
				// Here the entity pair may match in either direction, but the relation name must
				// equal binding exactly.
				if (relation != null && relation.Name == binding && sourceEntity != null && targetEntity != null
				    && ((sourceEntity.Id == new Guid(baseEntityId) && targetEntity.Id == new Guid(targetEntityId))
				        || (sourceEntity.Id == new Guid(targetEntityId) && targetEntity.Id == new Guid(baseEntityId))))
				{
					nochanges = !UpdateRole(role, name, description);
					return;
				}
				role.Remove();
			}

			var baseEntity = Model.FindItem<Entity>(new Guid(baseEntityId));
			CheckRoleNameUniqueness(baseEntity, name);

			var dataSourceView = (RelationalDataSourceView)Model.DataSourceView;
			// When the named relation isn't in the view yet, it is inserted from the base entity's
			// bound table before the role that refers to it.
			var baseRelation = dataSourceView.Relations.Find(binding);
			if(baseRelation == null)
			{
			    var sourceTable = dataSourceView.Tables.Find(baseEntity.Binding.Name);
				RelationsDataSource.InsertRelation(Model, sourceTable, binding, description);
			}

			var model = SemanticModelDataSource.InsertRole(Model, baseEntityId, targetEntityId, binding, name, description);
			UpdateModel(model);
		}

		/// <summary>
		/// Returns false and raises nothing when both values already match by ordinal comparison.
		/// Otherwise it edits the role in place and raises ModelUpdated with the same model.
		/// </summary>
		private bool UpdateRole(Role role, String name, String description)
		{
			if (role.Name == name && role.Description == description)
				return false;
			role.Name = name;
			role.Description = description;
			UpdateModel(Model);
			return true;
		}

		private void UpdateModel(SemanticModel model)
		{
			if (ModelUpdated != null)
				ModelUpdated(this, new ParametrizedEventArgs<SemanticModel>(model));
		}

		/// <summary>
		/// Null or empty names are rejected before the pattern test.
		/// </summary>
		private static void CheckName(string name)
		{
			if (String.IsNullOrEmpty(name) || !Regex.IsMatch(name, InputOutputProcessor.StringValidationExpression))
				throw new Exception("The name of the relation is required and should not contain special characters.");
		}
		
		/// <summary>
		/// Unlike CheckName, an empty description passes whenever the validation expression matches
		/// an empty string. A null description makes Regex.IsMatch throw ArgumentNullException.
		/// </summary>
		private static void CheckDescription(string description)
		{
			if (!Regex.IsMatch(description, InputOutputProcessor.StringValidationExpression))
				throw new Exception("The relation description should not contain special characters.");
		}

		/// <summary>
		/// Uniqueness is checked only among the base entity's roles.
		/// </summary>
		private static void CheckRoleNameUniqueness(Entity baseEntity, string name)
		{
			if (baseEntity.Roles.Find(name) != null)
				throw new Exception("Relation name must be unique");
		}

		#endregion

		#region Support Methods

		private String BuildColumnSelector(String entityId, Column selectedColumn)
		{
			return GetHtml(BuildColumnList(entityId, selectedColumn));
		}
		
		/// <summary>
		/// Items show the column Name and carry the DbName as value, which is what
		/// CreateRoleCommand later receives. With a selected column, the item whose DbName equals
		/// its DbColumnName is preselected; without one, a blank first item is added.
		/// </summary>
		private DropDownList BuildColumnList(String entityId, Column selectedColumn)
		{
			var columnSelector = new DropDownList { Width = new Unit("100%") };
			string selectedDbName;
			if (selectedColumn == null)
			{
				selectedDbName = null;
				columnSelector.Items.Add("");
			}
			else
			{
				selectedDbName = selectedColumn.DbColumnName;
			}
			var table = TablesDataSource.SelectTable(Model, entityId);
			columnSelector.Items.AddRange(ColumnsDataSource.SelectColumns(Model.DataSourceView, table.Binding).Select(x => new ListItem(x.Name, x.DbName) { Selected = x.DbName == selectedDbName }).ToArray());

			return columnSelector;
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		/// <summary>
		/// Puts one control into a 1×1 table with no padding or spacing.
		/// </summary>
		private static Table TableWrap(Control control)
		{
			return new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				Rows =
				{ 
					new TableRow
					{
						Cells =
						{
							new TableCell
							{
								Controls = { control }
							}
						}
					}
				}
			};
		}

		/// <summary>
		/// Builds the name and description rows with text boxes marked Name and Description, filled
		/// from the role or left empty when there is none.
		/// </summary>
		private static Control CreateProperties(Role role)
		{
			Func<string, string, TextBox> getTextBox = (string cid, string text) =>
			{
				var textBox = new TextBox { Text = text };
				textBox.Attributes.Add(Cid, cid);
				return textBox;
			};
			Func<string, TextBox, TableRow> getTableRow = (string label, TextBox textBox) =>
			{
				return new TableRow
				{
					Cells =
					{
						new TableCell { Controls = { new Label { Text = label, CssClass = Css.PropertyName } }, CssClass = Css.PropertyName },
						new TableCell { Controls = { TableWrap(textBox) }, CssClass = Css.PropertyValue },
					}
				};
			};
			var name = getTextBox(CustomId.Name, role != null ? role.Name : "");
			var desc = getTextBox(CustomId.Description, role != null ? role.Description : "");
			return new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				CssClass = Css.PropertyTable,
				Rows = 
				{
					getTableRow(SR.RoleEditorNameLabel, name),
					getTableRow(SR.RoleEditorDescriptionLabel, desc)
				}
			};
		}

		/// <summary>
		/// A disabled multi-line box marked RelationLabel. It shows the relation name only for a
		/// non-logical relation; a logical relation or null leaves it empty.
		/// </summary>
		private static Table CreateExistingRelationProperties(Relation relation)
		{
			var textBox = new TextBox {TextMode = TextBoxMode.MultiLine, Enabled = false};
			textBox.Attributes.Add(Cid, CustomId.RelationLabel);
			if(relation != null && !(relation is LogicalRelation))
				textBox.Text = relation.Name;
			return new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				CssClass = Css.PropertyTable,
				Rows = 
				{
					new TableRow
						{
							Cells =
							{
								new TableCell { Controls = { TableWrap(textBox) }, CssClass = Css.PropertyValue },
							}
						}
				}
			};
		}

		/// <summary>
		/// Assembles the dialog body: the properties table, then the relation group. That group has
		/// a header with a ruler, the hidden relation label, the relation editor with a hidden
		/// target-column holder, and a button that calls the client's onSelectRelationClick.
		/// </summary>
		private Control CreateContent()
		{
			var entity = Model.FindItem<Entity>(new Guid(EntityId));
			Role role = String.IsNullOrEmpty(RoleId) ? null : Model.FindItem<Role>(new Guid(RoleId));
			var relation = role.GetRelation();
			// A null relation gives no target entity, so targetId stays null and no column list is
			// pre-built.
			var targetEntity = GetTargetEntity(relation);
			var targetId = targetEntity == null ? null : (Guid?) targetEntity.Id;
			var properties = CreateProperties(role);
			var relationLabel = CreateExistingRelationProperties(relation);
			relationLabel.Attributes.Add("style", "display:none");
			RelationContract relationContract = null;
			if (relation != null)
			{
				relationContract = RelationContract.CreateFromRelation(relation);
			}
			var relationEditor = CreateRelationEditor(entity, relationContract);
			var container = new Container();
			container.Attributes.Add(Cid, CustomId.TargetSelectHolder);
			// When the role already has a target entity, its column list is pre-rendered into the
			// holder.
			if (targetId != null)
			{
				container.Controls.Add(BuildColumnList(targetId.Value.ToString(), null));
			}
			// The marked holder is wrapped in an unmarked outer div, and only that outer div is
			// hidden.
			container = new Container
			{
				Controls = { container }
			};
			container.Attributes.Add("style", "display:none");
			var contentTable = new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				CssClass = Css.ContentTableHolder,
				Rows =
				{ 
					new TableRow
					{
						Cells =
						{
							new TableCell
							{
								ColumnSpan = 2,
								Controls =
								{
									relationEditor,
									container
								}
							}
						}
					}
				}
			};
			var relationSelector = new ImageButton {ImageUrl = SelectRelationImageUrl, OnClientClick = InstanceName + ".onSelectRelationClick()"};
			var relationGroup = new Table
			{
				CellPadding = 0,
				CellSpacing = 0,
				CssClass = Css.RelationHolderTable,
				Rows =
				{
					new TableRow
					{
						Cells =
						{
							new TableCell
							{
								ColumnSpan = 2,
								Controls =
								{
									new Table
									{
										CellPadding = 0,
										CellSpacing = 0,
										Rows =
										{
											new TableRow
											{
												Cells =
												{
													new TableCell
													{
														CssClass = Css.PropertyName,
														Controls =
														{
															new Label { Text = SR.RoleEditorRelationLabel }
														}
													},
													new TableCell
													{
														CssClass = Css.Ruler,
														Controls =
														{
															new HtmlGenericControl { TagName = "hr" }
														}
													}
												}
											}
										}
									}
								}
							}
						}
					},
					new TableRow
					{
						Cells =
						{
							new TableCell
							{
								Controls =
								{
									relationLabel,
									contentTable
								}
							},
							new TableCell
							{
								CssClass = Css.CommandsCell,
								Controls =
								{
									relationSelector
								}
							}
						}
					}
				}
			};
			return new Panel
			{
				Controls =
				{
					properties,
					relationGroup
				}
			};
		}

		/// <summary>
		/// The editor is read-only without an entity or for a non-logical relation. Rows come in
		/// order: entity headers, the tablesRow with source and target, column headers, one row per
		/// column pair, and, when editable, a blank pair row plus a hidden template row.
		/// </summary>
		private Table CreateRelationEditor(Entity entity, RelationContract relationContract)
		{
			var isReadOnly = entity == null || (relationContract != null && !relationContract.IsLogicalRelation);
			var table = new Table
			{
				CssClass = Css.ContentTable,
				CellPadding = 0, CellSpacing = 1
			};
			table.Attributes.Add(Cid, CustomId.RelationEditor);
			table.Rows.Add(new TableRow{ Cells =
			{
				new TableHeaderCell { Text = SR.RoleEditorSourceEntityLabel, Width = new Unit("50%")},
				new TableHeaderCell { Text = SR.RoleEditorTargetEntityLabel, Width = new Unit("50%"), ColumnSpan = 2}
			}});
			Entity source = entity;
			var dataSourceView = ((RelationalDataSourceView)(Model.DataSourceView));
			var bindingFactory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView);
			if (relationContract != null)
			{
				// For a relation, source and target entities are found by comparing each entity's
				// binding name with the binding the factory creates for the relation's table. This
				// replaces the entity passed in.
				source = Model.Entities.FirstOrDefault(x => x.Binding.Name == bindingFactory.CreateBinding(relationContract.SourceTable).Name);
			}
			String sourceText = "", sourceEntityId = "";
			if (source != null)
			{
				sourceText = source.Name;
				sourceEntityId = source.Id.ToString();
			}
			Entity target = null;
            if (relationContract != null)
            {
				target = Model.Entities.FirstOrDefault(x => x.Binding.Name == bindingFactory.CreateBinding(relationContract.TargetTable).Name);
            }
            
			String targetText = String.Empty, targetJs = String.Empty;
			Guid? targetId = null;
			if (target != null)
			{
				targetText = target.Name;
				targetJs = target.Id.ToString();
				targetId = target.Id;
			}
			TableCell sourceCell = new TableCell { Text = sourceText };
			sourceCell.Attributes.Add("table", "source");
			sourceCell.Attributes.Add("tableId", sourceEntityId);
			Control targetControl;
			if (isReadOnly)
				targetControl = new Label { Text = targetText };
			else
			{
				var targetSelector = new DropDownList { Width = new Unit("100%") };
				// A blank first item appears only when no target is known, so an existing target
				// stays selected.
				if (!targetId.HasValue)
					targetSelector.Items.Add("");
			    var targetEntities = Model.Entities.OrderBy(e => e.Name);
				targetSelector.Items.AddRange(
                    targetEntities
					.Select(x => new ListItem(x.Name, x.Id.ToString()) { Selected = x.Id == targetId }).ToArray());
				targetControl = targetSelector;
			}
			TableCell targetCell = new TableCell{ Controls = { targetControl }, ColumnSpan = 2 };
			targetCell.Attributes.Add("table", "target");
			// The tableId attribute holds the target entity ID, or is empty when none is known.
			targetCell.Attributes.Add("tableId", isReadOnly ? targetJs : targetId.HasValue ? targetId.Value.ToString() : "");
			var tablesRow = new TableRow
			{
				Cells =
				{
					sourceCell, targetCell
				}
			};
			tablesRow.Attributes.Add(Cid, CustomId.TablesRow);
			table.Rows.Add(tablesRow);
			table.Rows.Add(new TableRow{ Cells =
			{
				new TableHeaderCell { Text = SR.RoleEditorSourceColumnsLabel},
				new TableHeaderCell { Text = SR.RoleEditorTargetColumnsLabel,  ColumnSpan = 2}
			}});
			// Delete glyph markup that calls the client instance's Delete with the clicked
			// element.
			var deleteButton = string.Format("<div removeGlyph='true' onclick='{0}.Delete(this)'>&nbsp;</div>", InstanceName);
			// Read-only rows show column FriendlyName labels. Editable rows get a source column
			// list, plus either a target list or, when no target entity is known, the prompt text;
			// template rows leave the target empty.
			Action<Column, Column, Boolean, Boolean> addRow = (sourceColumn, targetColumn, isFirst, isTemplate) =>
			{
				string sourceHtml, targetHtml;
				if (isReadOnly)
				{
					sourceHtml = GetHtml(new Label { Text = sourceColumn.FriendlyName });
					targetHtml = GetHtml(new Label { Text = targetColumn.FriendlyName });
				}
				else
				{
					sourceHtml = BuildColumnSelector(sourceEntityId, sourceColumn);
					targetHtml = isTemplate ? "" : (targetId.HasValue ? BuildColumnSelector(targetId.Value.ToString(), targetColumn) : SR.RoleEditorSelectRelatedColumnPrompt);
				}
				// "loaded" is false only for an editable, non-template row whose target entity is
				// unknown, where the target cell holds the prompt instead of a list.
				var loaded = isReadOnly || isTemplate || targetId.HasValue ? "true" : "false";
				sourceCell = new TableCell { Text = sourceHtml, Width = new Unit("50%" )};
				sourceCell.Attributes.Add("table", "source");
				sourceCell.Attributes.Add("loaded", "true");
				targetCell = new TableCell { Text = targetHtml, Width = new Unit("45%") };
				targetCell.Attributes.Add("table", "target");
				targetCell.Attributes.Add("loaded", loaded);
				var row = new TableRow{ Cells =
				{
					sourceCell, targetCell
					}
				};
				row.Attributes.Add(Cid, isTemplate ? CustomId.TemplateRow : CustomId.ColumnsRow);

				if (isTemplate)
				{
					row.Attributes.Add("style", "display:none");                    
				}

				if (isReadOnly)
				{
					// Read-only rows have no delete cell, so the target cell spans both remaining
					// columns.
					targetCell.ColumnSpan = 2;
					targetCell.Width = new Unit("50%");
				}
				else
				{
					// Every editable row except the first gets a delete glyph, and the template
					// always does. For example, two column pairs give rows with none, glyph, glyph
					// (blank row) and glyph (template).
					var deleteCell = new TableCell { Text = isTemplate || !isFirst ? deleteButton : string.Empty, Width = new Unit( "5%" ) };
					deleteCell.Style.Add("padding-left", "2px");
					deleteCell.Style.Add("padding-right", "2px");
					row.Cells.Add(deleteCell);
				}

				table.Rows.Add(row);
			};
			var first = true;
			if (relationContract != null)
			{
				List<Column> sourceColumns = new List<Column>();
				List<Column> destinationColumns = new List<Column>();
				sourceColumns.AddRange(relationContract.SourceColumns);
				destinationColumns.AddRange(relationContract.TargetColumns);
				// Target columns are read at the same index as source columns, keeping pairs
				// aligned by position.
				for (int i = 0; i < sourceColumns.Count; i++)
				{
					var sourceColumn = sourceColumns[i];
					var targetColumn = destinationColumns[i];
					addRow(sourceColumn, targetColumn, first, false);
					first = false;
				}
			}
			if (!isReadOnly)
			{
				// The blank row is first only when no pairs were added, and the hidden template
				// row follows it.
				addRow(null, null, first, false);
				addRow(null, null, false, true);
			}
			return table;
		}

		/// <summary>
		/// Raises InformationException if either table is missing, or if fewer columns resolved
		/// than were named. For example, SourceTableName "Orders" with names [Id, CustomerId] where
		/// only Id resolved reports "Orders.CustomerId"; all missing names are joined with ", ".
		/// </summary>
		private static void ValidateRelationContract(RelationContract relationContract)
		{
			if (relationContract.SourceTable == null)
				throw new InformationException(string.Format(SR.RoleEditor_LoadRelationTableDoesntExist, relationContract.SourceTableSchema, relationContract.SourceTableName));

			if (relationContract.TargetTable == null)
				throw new InformationException(string.Format(SR.RoleEditor_LoadRelationTableDoesntExist, relationContract.TargetTableSchema, relationContract.TargetTableName));

			if (relationContract.SourceColumns.Count() != relationContract.SourceColumnNames.Count()
				|| relationContract.TargetColumns.Count() != relationContract.TargetColumnNames.Count())
			{
				var missingSourceColumns = relationContract.SourceColumnNames.Except(relationContract.SourceColumns.Select(
					x => x.DbColumnName)).Select(x => relationContract.SourceTableName + "." + x);
				var missingTargetColumns = relationContract.TargetColumnNames.Except(relationContract.TargetColumns.Select(x => x.DbColumnName)).Select(x => relationContract.TargetTableName + "." + x);

				throw new InformationException(string.Format(SR.RoleEditor_LoadRelationColumnDoesntExists, missingSourceColumns.Concat(missingTargetColumns).Aggregate((a, b) => a + ", " + b)));
			}
		}

		/// <summary>
		/// The binding name is parsed into schema and table, and both must equal the table's names
		/// by ordinal comparison.
		/// </summary>
		private static bool IsEntityTable(Entity entity, RelationalTable table)
		{
			var entityTableName = DbTableName.ParseFromBinding(entity.Binding.Name);
			return table.DbTableName == entityTableName.TableName && table.DbSchemaName == entityTableName.SchemaName;
		}
		
		/// <summary>
		/// Returns the first entity bound to the table, or null.
		/// </summary>
		private Entity FindEntityByTable(RelationalTable table)
		{
			return Model.Entities.FirstOrDefault(x => IsEntityTable(x, table));
		}

		private Entity GetSourceEntity(Relation relation)
		{
			if (relation == null)
				return null;
			return FindEntityByTable(relation.SourceTable);
		}

		private Entity GetTargetEntity(Relation relation)
		{
			if (relation == null)
				return null;
			return FindEntityByTable(relation.DestinationTable);
		}

		/// <summary>
		/// Renders a control on its own into a string for a command's return value.
		/// </summary>
		private static String GetHtml(Control control)
		{
			var html = new StringBuilder();
			using (var htmlWriter = new StringWriter(html))
			using (var writer = new HtmlTextWriter(htmlWriter))
			{
				control.RenderControl(writer);
			}
			return html.ToString();
		}

		private static bool IsRelationColumns(Relation relation, String[] sourceColumns, String[] targetColumns)
		{
			bool isSourceColumnsEqual = AreEqual(sourceColumns, relation.SourceColumns.Select(c => c.DbColumnName).ToArray());
			if (isSourceColumnsEqual == false)
				return false;

			return AreEqual(targetColumns, relation.DestinationColumns.Select(c => c.DbColumnName).ToArray());
		}

		/// <summary>
		/// Ordered, element-wise ordinal comparison, and two null arrays count as equal. ["A","B"]
		/// against ["B","A"] is false, so column order matters when relations are matched.
		/// </summary>
		private static bool AreEqual(string[] x, string[] y)
		{
			if (x == null)
				return y == null;
			if (y == null)
				return false;
			return (x.Length == y.Length && !x.Where((xitem, i) => xitem != y[i]).Any());
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Plain div container used to hold and hide the target-column holder.
		/// </summary>
		private sealed class Container : HtmlContainerControl
		{
			public Container() : base("div")
			{
			}
		}

		#endregion

		#region Css

		/// <summary>
		/// CSS class names applied to the rendered tables and cells.
		/// </summary>
		private static class Css
		{
			public const String Main = "sw-add-relation-editor";
			public const String ContentTable = "content";
			public const String PropertyName = "property-name";
			public const String PropertyValue = "property-value";
			public const String CommandsCell = "commands";
			public const String PropertyTable = "properties";
			public const String RelationHolderTable = "relation-holder-table";
			public const String ContentTableHolder = "content-table-holder";
			public const String Ruler = "ruler";
		}

		#endregion

		#region CustomId

		/// <summary>
		/// Values written under the Cid attribute to mark parts of the rendered markup.
		/// </summary>
		private static class CustomId
		{
			public const String DialogContent = "dialogContent";
			public const String Name = "relationName";
			public const String Description = "description";
			public const String RelationLabel = "relationLabel";
			public const String RelationEditor = "addRelationEditor";
			public const String TablesRow = "tablesRow";
			public const String ColumnsRow = "columnsRow";
			public const String TemplateRow = "templateRow";
			public const String TargetSelectHolder = "targetSelectHolder";
		}

		#endregion
	}
}
