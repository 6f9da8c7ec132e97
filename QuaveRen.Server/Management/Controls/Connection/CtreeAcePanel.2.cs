/*
 * Provides the connection form for the CTREE provider and converts between its fields and a
 * semicolon-separated connection string. CreateContent lays out text boxes tagged with cid
 * attributes. Parse turns a resolved key/value dictionary into cid-keyed form values plus leftover
 * settings. The Build, BuildAndTest and Test commands rebuild a connection string from the form
 * fields, and the last two also open a test connection through the base class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using JetBrains.Annotations;

namespace QuaveRen.Server.Management.Controls.Connection
{
    internal class CtreeAcePanel : ProviderPanel
    {
        /// <summary>
        /// Values of the cid attributes on the form inputs. Parse uses the same strings as keys in
        /// parsedValues, so each parsed value carries the key of its input.
        /// </summary>
        private static class CustomId
        {
            public const string ServerHost = "server";
            public const string ServerPort = "port";
            public const string UserName = "user";
            public const string Password = "pwd";
            public const string DatabaseName = "database";
        }

        /// <summary>
        /// Setting names as BuildConnectionString writes them. The switch in Parse compares keys
        /// case-sensitively, so only these exact spellings are recognized; any other spelling goes
        /// to rest.
        /// </summary>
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
        /// Prefilled in the port box. BuildConnectionString writes a port only when the box is not
        /// empty.
        /// </summary>
        private const string DefaultPortNumber = "6597";

        public override string ProviderName
        {
            get { return "CTREE"; }
        }

        public override string ProviderFriendlyName
        {
            get { return SR.CtreeAcePanel_ProviderFriendlyName; }
        }

        protected override string InstanceType
        {
            get { return "SideWinder.CtreeAceProvider"; }
        }

        protected override Control CreateContent()
        {
            Table table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

            var row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.CtreeAcePanel_ServerHost })
                .Apply(x => x.CssClass = Css.PropertyName);
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.ServerHost).WrapInput(), 2)
                .Apply(x => x.CssClass = Css.PropertyValue);

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.CtreeAcePanel_ServerPort })
                .Apply(x => x.CssClass = Css.PropertyName);
            row.CreateCell(new TextBox { Text = DefaultPortNumber }.AddAttribute("cid", CustomId.ServerPort).WrapInput(), 2)
                .Apply(x => x.CssClass = Css.PropertyValue);

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.CtreeAcePanel_ConnectToDatabase })
                .Apply(x => x.CssClass = Css.PropertyName);
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.DatabaseName).WrapInput())
                .Apply(x => x.CssClass = Css.PropertyValue);

            // Section header row placed above the user name and password rows, which use the
            // indented name style.
            row = table.CreateRow(new KeyValuePair<int, Control>(2, new Label { Text = SR.CtreeAcePanel_LogOnToServerSection }))
                .Apply(x => x.CssClass = "section-name");

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.CtreeAcePanel_UserNamePrompt })
                .Apply(x => x.CssClass = Css.IndentedPropertyName);
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.UserName).WrapInput())
                .Apply(x => x.CssClass = Css.PropertyValue);

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.CtreeAcePanel_PasswordPrompt })
                .Apply(x => x.CssClass = Css.IndentedPropertyName);
            row.CreateCell(new TextBox { TextMode = TextBoxMode.Password }.AddAttribute("cid", CustomId.Password).WrapInput())
                .Apply(x => x.CssClass = Css.PropertyValue);

            return table;
        }

        public override void Parse(IDictionary<string, string> dictionary, out string parsedValues, out string rest)
        {
            // Form values keyed by cid. Each Settings key maps to a distinct cid and the input
            // keys are unique, so Add cannot meet a duplicate here.
            var customDict = new Dictionary<string, string>();
            // Unrecognized settings, kept so they can be appended as-is when the string is
            // rebuilt.
            var restDict = new HashSet<KeyValuePair<string, string>>();

            foreach (var item in dictionary)
            {
                switch (item.Key)
                {
                    case Settings.Server:
                        customDict.Add(CustomId.ServerHost, item.Value);
                        break;

                    case Settings.Port:
                        customDict.Add(CustomId.ServerPort, item.Value);
                        break;

                    case Settings.Database:
                        customDict.Add(CustomId.DatabaseName, item.Value);
                        break;

                    case Settings.UserId:
                        customDict.Add(CustomId.UserName, item.Value);
                        break;

                    case Settings.Password:
                        customDict.Add(CustomId.Password, item.Value);
                        break;

                    case Settings.Provider:
                        // the 'provider' key is always excluded
                        break;

                    default:
                        restDict.Add(item);
                        break;
                }
            }

            // For example, {provider=CTREE, server=h, port=6597, timeout=30} gives the pairs
            // server/h and port/6597, joined with ':' inside a pair and ';' between pairs. rest
            // holds timeout and 30 joined with '='. provider appears in neither.
            parsedValues = customDict.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            rest = restDict.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        /// <summary>
        /// Every segment ends with ';', so rest is appended directly with no separator. Provider
        /// and server are always written, even when server is empty; the other settings are written
        /// only when non-empty. For example, server h, port "007", database d and no user, password
        /// or rest give "provider=CTREE;server=h;port=7;database=d;".
        /// </summary>
        private string BuildConnectionString(string server, string port, string user, string pwd, string database, string rest)
        {
            var connectionString = new StringBuilder();
            connectionString.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
            connectionString.AppendFormat("{0}={1};", Settings.Server, server);

            if (!string.IsNullOrEmpty(port))
            {
                int number;
                // The port is re-emitted from the parsed int, so "007" becomes 7. A non-integer
                // port stops the build with an InformationException.
                if (!int.TryParse(port, out number))
                {
                    throw new InformationException(SR.CtreeAcePanel_ServerPortIsNotValid);
                }
                connectionString.AppendFormat("{0}={1};", Settings.Port, number);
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

        /// <summary>
        /// Command callable from the client. Parameters marked Optional may be absent, and the
        /// result is returned as the "connection" parameter.
        /// </summary>
        [UsedImplicitly, Command]
        [return: CommandParameter("connection")]
        public string Build(string server, [Optional]string port, [Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            return BuildConnectionString(server, port, user, pwd, database, rest);
        }

        /// <summary>
        /// Builds first, so an invalid port fails before any connection is attempted. The string is
        /// returned only if the test succeeds.
        /// </summary>
        [UsedImplicitly, Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(string server, [Optional]string port, [Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            string connectionString = BuildConnectionString(server, port, user, pwd, database, rest);
            TestConnection(connectionString);
            return connectionString;
        }

        /// <summary>
        /// Runs the same build and test as BuildAndTest but returns nothing.
        /// </summary>
        [UsedImplicitly, Command]
        public void Test(string server, [Optional]string port, [Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            TestConnection(BuildConnectionString(server, port, user, pwd, database, rest));
        }
    }
}
