namespace QuaveRen.Server.Management.Controls.Connection
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using QuaveRen.Server.Management.Resources;

    /// <summary>
    /// Implements the control which provide specialized UI for CTREE database.
    /// </summary>
    internal class CtreeAcePanel : ProviderPanel
    {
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

        /// <summary>
        /// Builds the host, port and database rows, then the log-on section with user name and
        /// masked password.
        /// </summary>
        protected override Control CreateContent()
        {
            Table table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

            var serverRow = table.CreateRow();
            serverRow
                .CreateCell(new Label { Text = SR.CtreeAcePanel_ServerHost })
                .Apply(x => x.CssClass = "property-name");
            serverRow
                .CreateCell(new TextBox().AddAttribute("cid", CustomId.ServerHost).WrapInput(), 2)
                    .Apply(x => x.CssClass = "property-value");

            var portRow = table.CreateRow();
            portRow
                .CreateCell(new Label { Text = SR.CtreeAcePanel_ServerPort })
                .Apply(x => x.CssClass = "property-name");
            // The port box is pre-filled with DefaultPortNumber; only an emptied box leaves the
            // port pair out of the built string.
            portRow
                .CreateCell(
                        new TextBox { Text = DefaultPortNumber }.AddAttribute("cid", CustomId.ServerPort).WrapInput(), 2)
                    .Apply(x => x.CssClass = "property-value");

            var dbRow = table.CreateRow();
            dbRow
                .CreateCell(new Label { Text = SR.CtreeAcePanel_ConnectToDatabase })
                .Apply(x => x.CssClass = "property-name");
            dbRow.CreateCell(new TextBox().AddAttribute("cid", CustomId.DatabaseName).WrapInput())
                .Apply(x => x.CssClass = "property-value");

            table.CreateRow(new KeyValuePair<int, Control>(2, new Label { Text = SR.CtreeAcePanel_LogOnToServerSection })).Apply(x => x.CssClass = "section-name");

            var authRow = table.CreateRow();
            authRow
                .CreateCell(new Label { Text = SR.CtreeAcePanel_UserNamePrompt })
                .Apply(x => x.CssClass = "property-name indented");

            authRow
                .CreateCell(
                        new TextBox().AddAttribute("cid", CustomId.UserName).WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            var passRow = table.CreateRow();
            passRow
                .CreateCell(new Label { Text = SR.CtreeAcePanel_PasswordPrompt })
                .Apply(x => x.CssClass = "property-name indented");

            passRow
                .CreateCell(
                        new TextBox { TextMode = TextBoxMode.Password }.AddAttribute("cid", CustomId.Password)
                            .WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            return table;
        }

        public override void Parse(
            IDictionary<string, string> dictionary,
            out string parsedValues,
            out string rest)
        {
            var values = new Dictionary<string, string>();
            var other = new HashSet<KeyValuePair<string, string>>();

            foreach (var pair in dictionary)
            {
                // Keys are compared exactly and case-sensitively with Settings, so "Server" or
                // "User Id" is not recognised and goes to rest. The input keys are unique, so each
                // case fires at most once and Add never meets a duplicate.
                switch (pair.Key)
                {
                    case Settings.Server:
                        values.Add(CustomId.ServerHost, pair.Value);
                        break;
                    case Settings.Port:
                        values.Add(CustomId.ServerPort, pair.Value);
                        break;
                    case Settings.Database:
                        values.Add(CustomId.DatabaseName, pair.Value);
                        break;
                    case Settings.UserId:
                        values.Add(CustomId.UserName, pair.Value);
                        break;
                    case Settings.Password:
                        values.Add(CustomId.Password, pair.Value);
                        break;
                    // The provider pair is dropped because BuildConnectionString always writes it
                    // again from ProviderName.
                    case Settings.Provider:
                        break;
                    default:
                        other.Add(pair);
                        break;
                }
            }

            // Example: {server=db1, port=6597, provider=CTREE, timeout=30} gives parsedValues
            // "server:db1;port:6597" and rest "timeout=30", each in the input's enumeration order.
            parsedValues = values.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            rest = other.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        private string BuildConnectionString(string server, string port, string user, string pwd, string database, string rest)
        {
            var builder = new StringBuilder();

            builder.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
            // The server pair is always written, even when server is null or empty, which gives
            // "server=;". The other fields are written only when they are non-empty.
            builder.AppendFormat("{0}={1};", Settings.Server, server);
            if (!string.IsNullOrEmpty(port))
            {
                int intPort;
                // int.TryParse accepts surrounding white space and a sign, and the parsed number
                // is written instead of the raw text, so " 6597" is stored as "port=6597". Text
                // that is not an Int32 stops the build with InformationException before any test
                // is run.
                if (!int.TryParse(port, out intPort))
                {
                    throw new InformationException(SR.CtreeAcePanel_ServerPortIsNotValid);
                }

                builder.AppendFormat("{0}={1};", Settings.Port, intPort);
            }

            if (!string.IsNullOrEmpty(database))
            {
                builder.AppendFormat("{0}={1};", Settings.Database, database);
            }

            if (!string.IsNullOrEmpty(user))
            {
                builder.AppendFormat("{0}={1};", Settings.UserId, user);
            }

            if (!string.IsNullOrEmpty(pwd))
            {
                builder.AppendFormat("{0}={1};", Settings.Password, pwd);
            }

            // Parse joins rest without a trailing ';', so when rest is present the result ends
            // with it, e.g. "provider=CTREE;server=db1;port=6597;timeout=30".
            if (!string.IsNullOrEmpty(rest))
            {
                builder.Append(rest);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="server">The server host name.</param>
        /// <param name="port">The server port number.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The connection string.</returns>
        [Command]
        [return: CommandParameter("connection")]
        public string Build(string server, [Optional] string port, [Optional] string user, [Optional] string pwd,
                            string database, [Optional] string rest)
        {
            return BuildConnectionString(server, port, user, pwd, database, rest);
        }

        /// <summary>
        /// Validates the connection string, and builds the connection string basing on the passed parameters only in 
        /// case if the validation succeeded.
        /// </summary>
        /// <param name="server">The server host name.</param>
        /// <param name="port">The server port number.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The valid connection string.</returns>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(string server, [Optional] string port, [Optional] string user, [Optional] string pwd,
                                   string database, [Optional] string rest)
        {
            var connectionString = BuildConnectionString(server, port, user, pwd, database, rest);
            // TestConnection runs before the return, so a failing test leaves the caller with an
            // exception and no connection string.
            TestConnection(connectionString);
            return connectionString;
        }

        /// <summary>
        /// Validates the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="server">The server host name.</param>
        /// <param name="port">The server port number.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        public void Test(string server, [Optional] string port, [Optional] string user, [Optional] string pwd,
                         string database, [Optional] string rest)
        {
            TestConnection(BuildConnectionString(server, port, user, pwd, database, rest));
        }

        #region Nested types

        /// <summary>
        /// These values equal the cid attributes set in CreateContent and the parameter names of
        /// Build, BuildAndTest and Test; change them together.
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
        /// Lower-case connection string keys, written by BuildConnectionString and matched exactly
        /// by Parse.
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
        #endregion

        #region Constants

        private const string DefaultPortNumber = "6597";
        #endregion

    }
}
