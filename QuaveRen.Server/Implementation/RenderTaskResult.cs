/*
 * A serializable TaskResult subclass that adds a settable list of ReportParameter values.
 */
using System;
using System.Collections.Generic;

using QuaveRen.Server.Documents;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class RenderTaskResult: TaskResult
	{
		public List<ReportParameter> Parameters { get; set; }
	}
}
