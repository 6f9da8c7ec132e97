/*
 * Reads and writes render report tasks as string property maps, after the shared report task
 * properties that the base formatter handles. SetProperties fills each render field from its key.
 * EnumerateProperties yields every render field for a full save, but stops after the base
 * properties when an accession code is requested. Each value is written in a string form that the
 * read side turns back into the same field.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	/// <summary>
	/// Formatter for render tasks: the report task properties and the render fields.
	/// </summary>
	internal class RenderReportTaskFormatter : ReportTaskFormatter<RenderReportTask>
	{
		private const string NameProperty = "Name";
		private const string ExtensionProperty = "Extension";
		private const string ExtensionSettingsProperty = "ExtensionSettings";
		private const string ImpersonateRolesProperty = "ImpersonateRoles";
		private const string FromScheduleProperty = "FromSchedule";
		private const string PreviewPagesProperty = "PreviewPages";
		private const string IsReportPersistentProperty = "IsReportPersistent";

		public override string TaskTypeName
		{
			get { return "RenderReport"; }
		}

		protected override void SetProperties(RenderReportTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);
			task.Name = properties.GetValue<string>(NameProperty);
			task.Extension = properties.GetValue<string>(ExtensionProperty);
			string extensionSettings;
			// Extension settings are parsed only when the key exists and holds non-whitespace
			// text; otherwise the property is left as it was.
			if (properties.TryGetValue(ExtensionSettingsProperty, out extensionSettings) && !string.IsNullOrWhiteSpace(extensionSettings))
			{
				task.ExtensionSettings = extensionSettings.ParseExtensionSettings();
			}
			// Roles are stored as one string, built on write by JoinEscaped(',') and split back
			// here by SplitEscaped(',').
			task.ImpersonateRoles = properties.GetValue<string>(ImpersonateRolesProperty)
				.IfNotNull(str => str.SplitEscaped(',').ToArray());
			// Missing flags and a missing page count fall back to the supplied defaults, false and
			// 0.
			task.FromSchedule = properties.GetValue(FromScheduleProperty, false);
			task.PreviewPages = properties.GetValue(PreviewPagesProperty, 0);
			task.IsReportPersistent = properties.GetValue(IsReportPersistentProperty, false);
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(RenderReportTask task, bool isAccession)
		{
			foreach (var item in base.EnumerateProperties(task, isAccession))
			{
				yield return item;
			}
			if (isAccession)
			{
				yield break;
			}
			yield return new KeyValuePair<string, string>(NameProperty, task.Name);
			yield return new KeyValuePair<string, string>(ExtensionProperty, task.Extension);
			yield return new KeyValuePair<string, string>(ExtensionSettingsProperty, task.ExtensionSettings.IfNotNull(x => x.EncodeExtensionSettings()));
			yield return new KeyValuePair<string, string>(ImpersonateRolesProperty, task.ImpersonateRoles.IfNotNull(x => x.JoinEscaped(',')));
			yield return new KeyValuePair<string, string>(FromScheduleProperty, task.FromSchedule.ToString());
			// The page count is written with the invariant culture, so the text stays the same
			// whatever the server's locale.
			yield return new KeyValuePair<string, string>(PreviewPagesProperty, task.PreviewPages.ToString(System.Globalization.CultureInfo.InvariantCulture));
			yield return new KeyValuePair<string, string>(IsReportPersistentProperty, task.IsReportPersistent.ToString());
		}
	}
}
