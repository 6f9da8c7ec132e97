/*
 * Holds the facts about one rendering: the report name, when it ran, the parameters used, the
 * snapshot id, the output stream length and the preview page count, plus an empty-report flag.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Runner.Executing.Parameters;

namespace QuaveRen.Server.Runner.Executing
{
    internal sealed class RenderingInfo
    {
        /// <summary>
        /// Setters are private and only the constructors assign them, so the values are fixed once
        /// the object is built.
        /// </summary>
        public RenderingInfo(string reportName,
                             DateTime executionTime,
                             IEnumerable<IReportParameter> reportParameters,
                             string snapshotId,
                             long streamLength,
                             int previewPages)
        {
            ReportName = reportName;
            ExecutionTime = executionTime;
            ReportParameters = reportParameters;
            SnapshotId = snapshotId;
            StreamLength = streamLength;
            PreviewPages = previewPages;
        }

        /// <summary>
        /// Adds the empty-report flag; the other constructor leaves IsEmptyReport false.
        /// </summary>
        public RenderingInfo(string reportName,
                             DateTime executionTime,
                             IEnumerable<IReportParameter> reportParameters,
                             string snapshotId,
                             bool isEmpty,
                             long streamLength,
                             int previewPages)
            : this(reportName, executionTime, reportParameters, snapshotId, streamLength, previewPages)
        {
            IsEmptyReport = isEmpty;
        }

        public string ReportName { get; private set; }


        public DateTime ExecutionTime { get; private set; }

        /// <summary>
        /// The sequence passed in is stored as is, so a lazily evaluated sequence is enumerated
        /// again on each use.
        /// </summary>
        public IEnumerable<IReportParameter> ReportParameters { get; private set; }

        public string SnapshotId { get; private set; }

        public bool IsEmptyReport { get; private set; }

        public long StreamLength { get; private set; }

        public int PreviewPages { get; private set; }

    }
}
