/*
 * Builds a read-only list of reports that have at least one schedule policy for one template, and
 * describes its two columns and its rows to a collection view. The same object acts as provider
 * and descriptor. Items loads and caches the rows on first read, and DescribeItem turns each row
 * into fields keyed by the column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Data;

namespace QuaveRen.Server.Management.Controls
{
	internal sealed class ScheduleListProvider: ICollectionProvider, ICollectionDescriptor
	{
		readonly string _templateId;
		IList<object> _items;
		
		private class ScheduleListItem
		{
			public string ReportName { get; set; }
			public int ScheduleCount { get; set; }
		}
		
		public ScheduleListProvider(string templateId)
		{
			_templateId = templateId;
		}

		// ICollectionProvider
		public IList<object> Items
		{
			get
			{
				// Rows are built once per instance, so later changes to schedules or reports are
				// not reflected.
				if (_items == null)
				{
					// ToList runs the schedule query once, rather than again for each report in
					// the Count below.
					var schedules = ScheduleDataSource.SelectSchedulePoliciesByTemplateId(_templateId).ToList();
					// Each report's count is the number of schedules whose TargetId equals its Id,
					// and reports with a count of zero are dropped; for example, three schedules
					// on one report and none on another yield a single row with a count of 3.
					_items = StorageDataSource.SelectReports(-1, 0, "Name", false).Select(x => new ScheduleListItem
						{
							ReportName = x.Value.Name,
							ScheduleCount = schedules.Count(s => s.TargetId == x.Id)
						}
					).Where(x => x.ScheduleCount > 0).ToArray();
				}
				return _items;
			}
		}

		public string Name
		{
			get { return "ScheduleList"; }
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
			// Throws instead of returning null, matching IsReadOnly being true.
			get { throw new NotSupportedException("Collection editing is not supported."); }
		}
		
		// ICollectionDescriptor
		public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
		{
			return new List<ColumnDescription>
			{
				new ColumnDescription
				{
					IsEditable = false,
					ShowFilter = true,
					Name = "Report Name",
					Label = SR.SchedulesOfTemplateDialog_NameColumn,
					Type = typeof(string)
				},
				new ColumnDescription
				{
					IsEditable = false,
					ShowFilter = false,
					Name = "Schedule Count",
					Label = SR.SchedulesOfTemplateDialog_CountColumn,
					Type = typeof(int)
				}
			};
		}

		public CollectionItemDescription DescribeItem(object item)
		{
			// The cast throws if the item did not come from Items.
			var scheduleListItem = (ScheduleListItem) item;
			return new CollectionItemDescription(new List<FieldDescription>
			{
				new FieldDescription
				{
					// These field names must equal the column Name values in DescribeCollection
					// for values to land in the right columns.
					Name = "Report Name",
					Value = scheduleListItem.ReportName
				},
				new FieldDescription
				{
					Name = "Schedule Count",
					Value = scheduleListItem.ScheduleCount
				}
			});
		}
	}
}
