/*
 * Base for task definitions that carry report parameters and a set of allowed agent IDs; the
 * constructor creates both empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public abstract class TaskWithParameters : ITaskDefinition
	{
		/// <summary>
		/// Readonly and exposed without a setter, so callers and formatters fill this one
		/// collection instead of replacing it.
		/// </summary>
		private readonly ReportParameterCollection _parameters;

		protected TaskWithParameters()
		{
			AllowedAgents = new Collection<Guid>();
			_parameters = new ReportParameterCollection();
		}

		public ReportParameterCollection Parameters
		{
			get { return _parameters; }
		}

		public ICollection<Guid> AllowedAgents { get; private set; }
	}
}
