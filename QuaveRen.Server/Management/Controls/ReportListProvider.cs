/*
 * Supplies a read-only, non-selectable, non-reorderable list of the reports that belong to one
 * model, and describes its columns and rows for a generic collection display. Items loads reports
 * from StorageDataSource, keeps those whose ModelId equals the id given at construction, and
 * returns the report envelopes. DescribeItem later receives each envelope and turns it into field
 * values whose names must match the column names from DescribeCollection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Resources;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
    internal sealed class ReportListProvider : ICollectionProvider, ICollectionDescriptor
    {
        /// <summary>
        /// Model id that Items compares against each report's ModelId with string equality, so a
        /// null id matches only reports whose ModelId is also null.
        /// </summary>
        private readonly string _modelId;

        #region ICollectionProvider Members

        public ReportListProvider(string modelId)
        {
            _modelId = modelId;
        }

        public IList<object> Items
        {
            get
            {
                // The model filter is applied in memory to what SelectReports returns, and each
                // read of Items builds a new list.
                return StorageDataSource.SelectReports(-1, 0, "Name", false)
                    .Where(x => x.Value.ModelId == _modelId).Cast<object>().ToList();
            }
        }

        public string Name => "ReportList";

        public bool Reordable => false;

        public bool IsReadOnly => true;

        public bool SupportSelection => false;

        public ICollectionDescriptor Descriptor => this;

        public ICollectionUpdater Updater
        {
            // Thrown on every access, in line with IsReadOnly being true, so callers must check
            // IsReadOnly before asking for an updater.
            get { throw new NotSupportedException("Collection editing is not supported."); }
        }

        #endregion

        #region ICollectionDescriptor Members

        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
        {
            return new List<ColumnDescription>()
            {
                new ColumnDescription()
                {
                    IsEditable = false,
                    ShowFilter = true,
                    Name = "Report Name",
                    Label = SR.ReportsOfModelDialog_NameColumn,
                    Type = typeof(string)
                },
                new ColumnDescription()
                {
                    IsEditable = false,
                    Name = "Model Version",
                    Label = SR.ReportsOfModelDialog_ModelVersionColumn,
                    Type = typeof(int)
                },
                new ColumnDescription()
                {
                    IsEditable = false,
                    Name = "Last Modified Date",
                    Label = SR.ReportsOfModelDialog_LastModifiedDateColumn,
                    Type = typeof(DateTime)
                },
            };
        }

        public CollectionItemDescription DescribeItem(object item)
        {
            // Items returns only report envelopes, so the cast holds for them; any other item
            // throws InvalidCastException.
            var reportEnvelope = (IDocumentEnvelope<Report>)item;
            var report = reportEnvelope.Value;
            return new CollectionItemDescription(
                 new List<FieldDescription>()
                 {
                     new FieldDescription()
                     {
                         // Each field name must equal a column Name from DescribeCollection, which
                         // is how the value lines up with its column; the date comes from the
                         // envelope, not from the report itself.
                         Name = "Report Name",
                         Value = report.Name
                     },
                     new FieldDescription()
                     {
                         Name = "Model Version",
                         Value = report.ModelVersion
                     },
                     new FieldDescription()
                     {
                         Name = "Last Modified Date",
                         Value = reportEnvelope.Modified
                     },
                 });
        }

        #endregion
    }
}
