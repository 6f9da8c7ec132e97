/*
 * Builds the PostgreSQL connection panel: server, port, database and log-on inputs, each tagged
 * with a cid attribute. Parse turns an existing connection-string dictionary into cid-keyed values
 * plus leftover pairs. Build, Test and BuildAndTest all pass their arguments through
 * BuildConnectionString, which also checks the port. Because Test and BuildAndTest build the
 * string before testing, a bad port stops them before TestConnection is reached.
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
	internal class PostgreSqlPanel : ProviderPanel
	{
		/// <summary>
		/// The server, port and database values equal the matching Settings keys. Parse relies on
		/// this when it stores those three under Settings names, while user and pwd need a rename.
		/// </summary>
		private static class CustomId
		{
			public const string ServerHost = "server";
			public const string ServerPort = "port";
			public const string UserName = "user";
			public const string Password = "pwd";
			public const string DatabaseName = "database";
		}

		private static class Settings
		{
			public const string Provider = "provider";
			public const string Server = "server";
			public const string Port = "port";
			public const string Database = "database";
			public const string UserId = "user id";
			public const string Password = "password";
		}

		/// <summary>
		/// Prefilled into the port box only. BuildConnectionString adds no default when the port is
		/// empty.
		/// </summary>
		private const string DefaultPortNumber = "5432";

		public override string ProviderName
		{
			get
			{
				return "POSTGRESQL";
			}
		}

		public override string ProviderFriendlyName
		{
			get
			{
				return SR.PostgreSqlPanel_ProviderFriendlyName;
			}
		}

		protected override string InstanceType
		{
			get
			{
				return "SideWinder.PostgreSqlProvider";
			}
		}

		protected override Control CreateContent()
		{
			var table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

			#region Row 0

			var row0 = table.CreateRow();
			{
				row0.CreateCell(new Label { Text = SR.PostgreSqlPanel_ServerHost })
					.Apply(x => x.CssClass = "property-name");

				// Spans two columns, while the database input below uses one.
				row0.CreateCell(TableExtensions.WrapInput(new TextBox()
						.AddAttribute("cid", CustomId.ServerHost)), 2)
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 1

			var row1 = table.CreateRow();
			{
				row1.CreateCell(new Label { Text = SR.PostgreSqlPanel_ServerPort })
					.Apply(x => x.CssClass = "property-name");

				// The box starts out showing 5432, so an untouched form submits that port.
				row1.CreateCell(TableExtensions.WrapInput(new TextBox { Text = DefaultPortNumber }
						.AddAttribute("cid", CustomId.ServerPort)), 2)
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 2

			var row2 = table.CreateRow();
			{
				row2.CreateCell(new Label { Text = SR.PostgreSqlPanel_ConnectToDatabase })
					.Apply(x => x.CssClass = "property-name");

				row2.CreateCell(TableExtensions.WrapInput(new TextBox()
						.AddAttribute("cid", CustomId.DatabaseName)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 3

			// A single cell spanning two columns serves as the heading for the log-on fields.
			var row3 = table.CreateRow(new KeyValuePair<int, Control>(2,
				new Label { Text = SR.PostgreSqlPanel_LogOnToServerSection }));
			row3.Apply(x => x.CssClass = "section-name");

			#endregion

			#region Row 4

			var row4 = table.CreateRow();
			{
				row4.CreateCell(new Label { Text = SR.PostgreSqlPanel_UserNamePrompt })
					.Apply(x => x.CssClass = "property-name indented");

				row4.CreateCell(TableExtensions.WrapInput(new TextBox()
						.AddAttribute("cid", CustomId.UserName)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			#region Row 5

			var row5 = table.CreateRow();
			{
				row5.CreateCell(new Label { Text = SR.PostgreSqlPanel_PasswordPrompt })
					.Apply(x => x.CssClass = "property-name indented");

				// Password mode masks the typed characters in the browser.
				row5.CreateCell(TableExtensions.WrapInput(new TextBox
				{
					TextMode = TextBoxMode.Password
				}.AddAttribute("cid", CustomId.Password)))
					.Apply(x => x.CssClass = "property-value");
			}

			#endregion

			return table;
		}

		/// <summary>
		/// Keeps server, port and database under their own names, renames user id to user and
		/// password to pwd, drops provider, and collects every other pair for rest. For example,
		/// {server=db1, port=5432, user id=app, sslmode=require} gives server:db1, port:5432 and
		/// user:app in parsedValues and "sslmode=require" in rest.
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
					case Settings.Server:
						storage.Add(Settings.Server, set.Value);
						break;
					case Settings.Port:
						storage.Add(Settings.Port, set.Value);
						break;
					case Settings.Database:
						storage.Add(Settings.Database, set.Value);
						break;
					case Settings.UserId:
						storage.Add(CustomId.UserName, set.Value);
						break;
					case Settings.Password:
						storage.Add(CustomId.Password, set.Value);
						break;
					// Dropped because BuildConnectionString always writes the provider itself.
					case Settings.Provider:
						continue;
					default:
						unused.Add(set);
						break;
				}
			}
			// Pairs are joined with ':' inside and ';' between, through JoinEscaped. Rest uses '='
			// inside so it can be appended as connection-string text.
			parsedValues = storage.AsEnumerable()
				.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
			rest = unused.AsEnumerable().Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
		}
		/// <summary>
		/// Writes provider and server unconditionally, then port, database, user id and password
		/// only when non-empty, then rest verbatim. For example, ("db1", "5432", "app", "",
		/// "sales", null) gives "provider=POSTGRESQL;server=db1;port=5432;database=sales;user
		/// id=app;".
		/// </summary>
		private string BuildConnectionString(
			string server, string port, string user, string pwd, string database, string rest)
		{
			var connectionString = new StringBuilder();
			connectionString.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
			connectionString.AppendFormat("{0}={1};", Settings.Server, server);
			if (!string.IsNullOrEmpty(port))
			{
				int num;
				// Text that is not an Int32 throws InformationException, so no connection string
				// is returned.
				if (!int.TryParse(port, out num))
				{
					throw new InformationException(SR.PostgreSqlPanel_ServerPortIsNotValid);
				}
				// The parsed number is written rather than the text, so " 5432 " becomes
				// "port=5432;".
				connectionString.AppendFormat("{0}={1};", Settings.Port, num);
			}
			if (!string.IsNullOrEmpty(database))
			{
				connectionString.AppendFormat("{0}={1};", Settings.Database, database);
			}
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
				connectionString.Append(rest);
			}
			return connectionString.ToString();
		}

		[Command]
		[return: CommandParameter("connection")]
		public string Build(string server, [Optional] string port,
			[Optional] string user, [Optional] string pwd, string database, [Optional] string rest)
		{
			return BuildConnectionString(server, port, user, pwd, database, rest);
		}

		[Command]
		[return: CommandParameter("connection")]
		public string BuildAndTest(string server, [Optional] string port,
			[Optional] string user, [Optional] string pwd, string database, [Optional] string rest)
		{
			// Returns the string only if TestConnection completes without throwing.
			var connection = BuildConnectionString(server, port, user, pwd, database, rest);
			TestConnection(connection);
			return connection;
		}

		[Command]
		public void Test(string server, [Optional] string port,
			[Optional] string user, [Optional] string pwd, string database, [Optional] string rest)
		{
			// The string is built first, so a port error is raised before any test runs.
			var connection = BuildConnectionString(server, port, user, pwd, database, rest);
			TestConnection(connection);
		}
	}
}
