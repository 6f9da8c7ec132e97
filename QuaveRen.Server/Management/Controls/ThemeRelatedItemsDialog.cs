/*
 * Server control that builds a read-only dialog listing the reports that use a given theme, with a
 * Delete button handled by the client script. OnInit creates the dialog and, inside its content
 * template, a collection editor whose provider requests become a ThemeRelatedItemsProvider for the
 * theme id in the request key. RenderScript emits the client initialize call with the dialog and
 * editor, then serializes client properties such as the status listener. The nested provider
 * filters all stored reports by ThemeId and describes each one by its name only; editing is
 * refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class ThemeRelatedItemsDialog : ClientControl, IStatusProvider
	{
		private Dialog _dialog;
		private CollectionEditor _editor;

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.ThemeRelatedItemsDialog.js"; }
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			_dialog = new Dialog
			{
				ShowStatusBar = true,
				ShowCloseButton = true,
#pragma warning disable 0618
				CloseButtonTitle = SR.DialogButton_Cancel,
#pragma warning restore 0618
				Width = 450,
				Height = 300,
				Title = SR.ThemeRelatedItemsDialog_Title,
				Buttons =
				{
					new DialogButton
					{
						// The server only wires the button to the client method
						// _onDeleteButtonClick on this instance; what happens on a click is
						// decided in the client script.
						Name = SR.ActionLabel_Delete,
						Handler = InstanceName + "._onDeleteButtonClick()"
					}
				},
				Content = new Template(x =>
				{
					_editor = new CollectionEditor();
					// _editor is assigned inside the content template's callback, not in OnInit
					// itself, so RenderScript can use it only once the dialog has built its
					// content.
					_editor.CollectionProviderRequested += (sender, args) =>
					{
						// The key is cast to DocumentId; a key equal to DocumentId.Null makes the
						// provider constructor throw.
						args.RequestedItem = new ThemeRelatedItemsProvider((DocumentId)args.Key);
					};
					x.Controls.Add(_editor);
				})
			};
			Controls.Add(_dialog);
			// Status messages are shown in the dialog's status bar, and ClientProperty exposes
			// this listener to the script as StatusListener.
			Listener = _dialog.StatusBar;
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			var initializer = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _editor.ToExpression());
			// Keyed by InstanceName, so each instance registers its initializer once per page.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initializer), true);
			ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		#region Nested Types

		private class ThemeRelatedItemsProvider : ICollectionProvider, ICollectionDescriptor
		{
			private readonly DocumentId _themeId;

			public ThemeRelatedItemsProvider(DocumentId themeId)
			{
				if (object.Equals(themeId, DocumentId.Null))
				{
					throw new ArgumentNullException("themeId");
				}
				_themeId = themeId;
			}

			public IList<object> Items
			{
				get
				{
					// All reports are requested in one page (int.MaxValue, offset 0) and kept only
					// when their ThemeId equals this theme's id; a theme no report uses yields an
					// empty list.
					var reports =
						StorageDataSource.SelectReports(int.MaxValue, 0, null, false)
							.Where(x => x.Value.ThemeId == _themeId);
					return reports.Cast<object>().ToArray();
				}
			}

			public string Name
			{
				get { return "ThemeRelatedItems"; }
			}

			public bool Reordable
			{
				get { return false; }
			}

			public bool IsReadOnly
			{
				get { return true; }
			}

			public bool SupportSelection
			{
				get { return false; }
			}

			public ICollectionDescriptor Descriptor
			{
				get { return this; }
			}
			/// <summary>
			/// The provider is read-only, so asking for an updater throws instead of returning
			/// null.
			/// </summary>
			public ICollectionUpdater Updater
			{
				get { throw new NotSupportedException("Collection editing is not supported."); }
			}

			public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
			{
				return new List<ColumnDescription>
				{
					new ColumnDescription
					{
						Name = "Report Name",
						Label = SR.ThemeRelatedItemsProvider_ReportName,
						IsEditable = false,
						ShowFilter = true,
						Type = typeof (string)
					}
				};
			}

			public CollectionItemDescription DescribeItem(object item)
			{
				// Items only ever returns report envelopes, so this cast holds for every item the
				// editor got from Items.
				var document = (IDocumentEnvelope<Report>)item;
				return new CollectionItemDescription(
					new List<FieldDescription>
					{
						new FieldDescription
						{
							// Uses the same Name as the only column in DescribeCollection and
							// takes the report's display name as its value.
							Name = "Report Name",
							Value = document.Value.Name,
						}
					});
			}
		}

		#endregion
	}
}
