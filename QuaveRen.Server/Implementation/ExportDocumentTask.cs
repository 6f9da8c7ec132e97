namespace QuaveRen.Server.Implementation
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using Execution;

	/// <summary>
	/// Task, describing rendering document to any format.
	/// </summary>
	[Serializable]
	public class ExportDocumentTask : ITaskDefinition
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExportDocumentTask" /> class.
		/// </summary>
		public ExportDocumentTask()
		{
			// The setter is private, so this is the only place the collection is created. Callers
			// add or remove agent ids on it instead of replacing it.
			AllowedAgents = new Collection<Guid>();
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the report id.
		/// </summary>
		/// <value>
		/// The report id.
		/// </value>
		public string ReportId
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the type of report.
		/// </summary>
		/// <value>
		/// The type of the report.
		/// </value>
		public ReportEngineType ReportType
		{
			// Unset, this takes the ReportEngineType member with value zero.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the document id.
		/// </summary>
		/// <value>
		/// The document id.
		/// </value>
		public string DocumentId
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the interactive actions.
		/// </summary>
		/// <value>
		/// The interactive actions.
		/// </value>
		public string[] InteractiveActions
		{
			// No default is set, so this stays null until assigned.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the extension.
		/// </summary>
		/// <value>
		/// The extension.
		/// </value>
		public string Extension
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the URL template.
		/// </summary>
		/// <value>
		/// The URL template.
		/// </value>
		public string UrlTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the extension settings.
		/// </summary>
		/// <value>
		/// The extension settings.
		/// </value>
		public IDictionary<string, string> ExtensionSettings
		{
			// Also null until assigned, unlike AllowedAgents, which the constructor always
			// creates.
			get;
			set;
		}

		/// <summary>
		/// Gets the allowed agents.
		/// </summary>
		/// <value>
		/// The allowed agents.
		/// </value>
		public ICollection<Guid> AllowedAgents
		{
			get;
			private set;
		}
	}
}
