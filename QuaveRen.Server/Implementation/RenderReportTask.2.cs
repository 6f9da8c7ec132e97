/*
 * Holds the inputs of a render request: output name, rendering extension and its settings, roles
 * to impersonate, whether it came from a schedule, and a preview page count.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class RenderReportTask : ReportTask
	{
		public string Name { get; set; }

		public string Extension { get; set; }

		public IDictionary<string, string> ExtensionSettings { get; set; }

		public string[] ImpersonateRoles { get; set; }

		public bool FromSchedule { get; set; }

		public int PreviewPages { get; set; }
	}
}
