/*
 * Server control that builds a read-only dialog listing the master reports that use a given report
 * as a subreport. OnInit creates the dialog and, inside its content template, a collection editor
 * whose provider requests are answered with a MasterReportsProvider built from the request key.
 * RenderScript then emits a client call to initialize with the dialog and editor, and serializes
 * the client properties, including the status listener. The nested provider looks through every
 * stored report and describes each match by its name only; editing is refused.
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
	public sealed class SubreportDeleteConfirmationDialog : ClientControl, IStatusProvider
	{
		private Dialog _dialog;
		private CollectionEditor _editor;

		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.SubreportDeleteConfirmationDialog.js"; }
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
				Title = SR.SubreportDeleteConfirmationDialog_Title,
				Content = new Template(x =>
				{
					// The editor is created inside the content template's callback rather than
					// directly in OnInit, so RenderScript can use _editor only after the dialog
					// has built its content.
					_editor = new CollectionEditor();
					_editor.CollectionProviderRequested += (sender, args) =>
					{
						// The request key is taken as the id of the report whose masters are to be
						// listed; an empty key makes the provider constructor throw.
						args.RequestedItem = new MasterReportsProvider(args.Key);
					};
					x.Controls.Add(_editor);
				}),
			};
			Controls.Add(_dialog);
			// Status messages go to the dialog's own status bar, and the ClientProperty attribute
			// exposes this listener to the client script as StatusListener.
			Listener = _dialog.StatusBar;
		}

		protected override void RenderScript()
		{
			base.RenderScript();
			var initializer = this.ToExpression().Invoke("initialize", _dialog.ToExpression(), _editor.ToExpression());
			// The block is keyed by InstanceName, so each instance of the control registers its
			// initializer only once per page.
			Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize", ScriptWriter.Write(initializer), true);
			ClientPropertiesSerializer.Serialize(Page.ClientScript, this);
		}

		[ClientProperty("StatusListener")]
		public IStatusListener Listener { get; set; }

		#region Nested Types

		private class MasterReportsProvider : ICollectionProvider, ICollectionDescriptor
		{
			private readonly string _reportId;

			public MasterReportsProvider(string reportId)
			{
				if (string.IsNullOrEmpty(reportId))
				{
					throw new ArgumentNullException("reportId");
				}
				_reportId = reportId;
			}

			public IList<object> Items
			{
				get
				{
					// int.MaxValue with offset 0 requests every report in one page, so both the
					// lookup and the master search below cover all reports.
					var allReports = StorageDataSource.SelectReports(int.MaxValue, 0, null, false);
					var currentEnvelope = allReports.FirstOrDefault(x => x.Id == (DocumentId)_reportId);
					// If the report itself is no longer stored, the list is empty even when other
					// reports still reference its id.
					if (currentEnvelope == null)
					{
						return new object[0];
					}
					// A report is a master when its SubreportIds list contains this id; a null
					// SubreportIds is treated as an empty list, so such a report never matches.
					var masterIds = allReports
						.Where(r => (r.Value.SubreportIds ?? Enumerable.Empty<DocumentId>()).Any(i => i == (DocumentId)_reportId))
						.Select(r => (string)r.Id).ToArray();
					if (masterIds.Length > 0)
					{
						return allReports
							.Where(x => masterIds.Contains((string)x.Id))
							.Cast<object>()
							.ToArray();
					}
					return new object[0];
				}
			}

			public string Name
			{
				get { return "Subreports"; }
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
						Name = "Name",
						Label = SR.MasterReportsProvider_MasterReportName,
						IsEditable = false,
						ShowFilter = true,
						Type = typeof (string)
					}
				};
			}

			public CollectionItemDescription DescribeItem(object item)
			{
				// Items only ever yields report envelopes, so this cast holds for every item that
				// comes from Items.
				var document = (IDocumentEnvelope<Report>)item;
				return new CollectionItemDescription(
					new List<FieldDescription>
					{
						new FieldDescription
						{
							// Uses the same Name as the single column described in
							// DescribeCollection and takes the report's display name as its value.
							Name = "Name",
							Value = document.Value.Name,
						}
					});
			}
		}

		#endregion
	}
}
