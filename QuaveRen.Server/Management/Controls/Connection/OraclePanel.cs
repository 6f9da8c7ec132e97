/*
 * Builds the Oracle connection panel. CreateContent lays out a table of input boxes tagged with
 * cid attributes. Parse splits an existing connection-string dictionary into values keyed by those
 * same cid names, plus leftover pairs. The Build, Test and BuildAndTest commands all route through
 * BuildConnectionString, so the provider entry and the key spelling come from one place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.Connection
{
	internal class OraclePanel : ProviderPanel
	{
		/// <summary>
		/// Values of the cid attribute on the input boxes. Parse writes its output under the same
		/// literal names, so the two must stay in step.
		/// </summary>
		private static class CustomId
		{
			public const string ServiceName = "service";
			public const string UserName = "user";
			public const string Password = "pwd";
		}

		/// <summary>
		/// Connection-string keys. The switch in Parse compares these strings exactly, so a key
		/// that differs in any character goes to rest instead.
		/// </summary>
		private static class Settings
		{
			public const string Provider = "provider";
			public const string DataSource = "data source";
			public const string PersistSecurityInfo = "persist security info";
			public const string UserId = "user id";
			public const string Password = "password";
		}

		public override string ProviderName
		{
			get
			{
				return "ORACLE";
			}
		}

		public override string ProviderFriendlyName
		{
			get
			{
				return SR.OraclePanel_ProviderFriendlyName;
			}
		}

		protected override string InstanceType
		{
			get
			{
				return "SideWinder.OracleProvider";
			}
		}

		protected override Control CreateContent()
		{
			// Two columns: labels on the left, wrapped inputs on the right. The section row below
			// spans both columns.
			var table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

			#region Row 0

			var row0 = table.CreateRow();
			{
				row0.CreateCell(new Label { Text = SR.OraclePanel_ServiceName })
					.Apply(x => x.CssClass = "property-name");

				// The cid "service" matches the key Parse stores the data source under.
				row0.CreateCell(TableExtensions.WrapInput(new TextBox()
						.AddAttribute("cid", CustomId.ServiceName)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 1

			// A single cell spanning both columns serves as the heading for the log-on fields.
			var row1 = table.CreateRow(new KeyValuePair<int, Control>(2,
				new Label { Text = SR.OraclePanel_LogOnToServer }));
			row1.Apply(x => x.CssClass = "section-name");

			#endregion

			#region Row 2

			var row2 = table.CreateRow();
			{
				row2.CreateCell(new Label { Text = SR.OraclePanel_UserNamePrompt })
					.Apply(x => x.CssClass = "property-name indented");

				row2.CreateCell(TableExtensions.WrapInput(new TextBox()
						.AddAttribute("cid", CustomId.UserName)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 3

			var row3 = table.CreateRow();
			{
				row3.CreateCell(new Label { Text = SR.OraclePanel_PasswordPrompt })
					.Apply(x => x.CssClass = "property-name indented");

				// Password mode masks the typed characters in the browser.
				row3.CreateCell(TableExtensions.WrapInput(new TextBox
				{
					TextMode = TextBoxMode.Password
				}.AddAttribute("cid", CustomId.Password)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			return table;
		}

		/// <summary>
		/// Maps data source, user id and password to service, user and pwd, drops provider, and
		/// keeps every other pair for rest. For example, {data source=orcl, user id=scott,
		/// timeout=5} gives service:orcl and user:scott joined by ';', and rest "timeout=5". Each
		/// output key comes from a distinct input key, so storage.Add never meets a duplicate.
		/// </summary>
		public override void Parse(IDictionary<string, string> dictionary,
			out string parsedValues, out string rest)
		{
			var storage = new Dictionary<string, string>();
			var unused = new HashSet<KeyValuePair<string, string>>();
			foreach (var set in dictionary)
			{
				switch (set.Key)
				{
					// Provider is neither stored nor kept in rest, because BuildConnectionString
					// always writes it first and keeping it would repeat the key.
					case Settings.Provider:
						continue;
					case Settings.DataSource:
						storage.Add("service", set.Value);
						break;
					case Settings.UserId:
						storage.Add("user", set.Value);
						break;
					case Settings.Password:
						storage.Add("pwd", set.Value);
						break;
					default:
						unused.Add(set);
						break;
				}
			}
			// Pairs are joined with ':' inside and ';' between, through JoinEscaped. Rest uses '='
			// inside so it reads as connection-string text again.
			parsedValues = storage.AsEnumerable()
				.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
			rest = unused.AsEnumerable().Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
		}

		/// <summary>
		/// Writes provider and data source first, then user id and password only when non-empty,
		/// then rest as given. For example, ("orcl", "scott", "", "x=1") gives
		/// "provider=ORACLE;data source=orcl;user id=scott;x=1".
		/// </summary>
		private string BuildConnectionString(
			string service, string user, string pwd, string rest)
		{
			var connectionString = new StringBuilder();
			connectionString.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
			// Written even when service is null or empty, which gives "data source=;".
			connectionString.AppendFormat("{0}={1};", Settings.DataSource, service);
			if (!string.IsNullOrEmpty(user))
			{
				connectionString.AppendFormat("{0}={1};", Settings.UserId, user);
			}
			if (!string.IsNullOrEmpty(pwd))
			{
				connectionString.AppendFormat("{0}={1};", Settings.Password, pwd);
			}
			if (!string.IsNullOrEmpty(rest))
			{
				// Appended verbatim, with no ';' added after it.
				connectionString.Append(rest);
			}
			return connectionString.ToString();
		}

		[Command]
		[return: CommandParameter("connection")]
		public string Build(string service, [Optional] string user, [Optional] string pwd, [Optional] string rest)
		{
			return BuildConnectionString(service, user, pwd, rest);
		}

		[Command]
		[return: CommandParameter("connection")]
		public string BuildAndTest(string service, [Optional] string user, [Optional] string pwd, [Optional] string rest)
		{
			var connection = BuildConnectionString(service, user, pwd, rest);
			// Returns the string only if TestConnection completes without throwing.
			TestConnection(connection);
			return connection;
		}

		[Command]
		public void Test(string service, [Optional] string user, [Optional] string pwd, [Optional] string rest)
		{
			var connection = BuildConnectionString(service, user, pwd, rest);
			TestConnection(connection);
		}
	}
}
