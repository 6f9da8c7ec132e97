using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls.Connection
{
    /// <summary>
    /// A panel for configuring a MySQL data source.
    /// </summary>
    internal class MySqlPanel : ProviderPanel
    {
        /// <summary>
        /// Values of the "cid" attributes set in CreateContent, and the keys Parse writes into
        /// parsedValues, so each parsed value can be matched to its input box.
        /// </summary>
        private static class CustomId
        {
            public const string ServerName = "server";
            public const string UserName = "user";
            public const string Password = "pwd";
            public const string DatabaseName = "database";
        }

        /// <summary>
        /// Connection-string keywords. Parse matches them exactly and case-sensitively, so a key
        /// such as "Data Source" falls through to the remaining part.
        /// </summary>
        private static class Settings
        {
            public const string Provider = "provider";
            public const string DataSource = "data source";
            public const string Database = "database";
            public const string UserId = "user id";
            public const string Password = "password";
        }

        /// <summary>
        /// Gets the invariant name of the provider which the created connection object is associated with.
        /// </summary>
        public override string ProviderName
        {
            // Written as the "provider" setting at the start of every built connection string.
            get { return "MYSQL"; }
        }

        /// <summary>
        /// Gets the user-friendly name of the provider which the created connection object is associated with.
        /// </summary>
        public override string ProviderFriendlyName
        {
            get { return SR.MySqlPanel_ProviderFriendlyName; }
        }

        /// <summary>
        /// Gets the name of the instance type.
        /// </summary>
        protected override string InstanceType
        {
            get { return "SideWinder.MySqlProvider"; }
        }

        /// <summary>
        /// Creates panel content.
        /// </summary>
        /// <returns>The control object to display.</returns>
        protected override System.Web.UI.Control CreateContent()
        {
            var table = new Table().Apply(x => x.Style.Add(System.Web.UI.HtmlTextWriterStyle.Width, "100%"));
            var row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.MySqlPanel_ServerName }).Apply(x => x.CssClass = "property-name");
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.ServerName).WrapInput()).Apply(x => x.CssClass = "property-value");

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.MySqlPanel_ConnectToDatabase }).Apply(x => x.CssClass = "property-name");
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.DatabaseName).WrapInput()).Apply(x => x.CssClass = "property-value");

            var senders = table.CreateRow(new KeyValuePair<int, System.Web.UI.Control>(2, new Label { Text = SR.MySqlPanel_LogOnToServer }));
            senders.Apply(x => x.CssClass = "section-name");

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.MySqlPanel_UserNamePrompt }).Apply(x => x.CssClass = "property-name indented");
            row.CreateCell(new TextBox().AddAttribute("cid", CustomId.UserName).WrapInput()).Apply(x => x.CssClass = "property-value");

            row = table.CreateRow();
            row.CreateCell(new Label { Text = SR.MySqlPanel_PasswordPrompt }).Apply(x => x.CssClass = "property-name indented");
            // In password mode the box does not render its text back to the page, so a stored
            // password is not echoed to the client.
            row.CreateCell(new TextBox { TextMode = TextBoxMode.Password }.AddAttribute("cid", CustomId.Password).WrapInput()).Apply(x => x.CssClass = "property-value");

            return table;
        }

        ///<summary>
        /// This method parses the connection setting, so that the provider can fill
        /// in its visual structures with the appropriate values.
        ///</summary>
        ///<param name="dictionary">
        /// The builder to be parsed.
        ///</param>
        /// <param name="parsedValues">
        /// The parsed combination of keys and values.
        /// </param>
        /// <param name="rest">
        /// The remaining combination of keys and values.
        /// </param>
        public override void Parse(System.Collections.Generic.IDictionary<string, string> dictionary, out string parsedValues, out string rest)
        {
            var connectionInfo = new Dictionary<string, string>();
            var remainingParts = new HashSet<KeyValuePair<string, string>>();

            // Keys of the source dictionary are unique, and each setting maps to a distinct custom
            // id, so the Add calls below cannot hit a duplicate key.
            foreach (var element in dictionary)
            {
                switch (element.Key)
                {
                    case MySqlPanel.Settings.DataSource:
                        connectionInfo.Add(MySqlPanel.CustomId.ServerName, element.Value);
                        break;

                    case MySqlPanel.Settings.Database:
                        connectionInfo.Add(MySqlPanel.CustomId.DatabaseName, element.Value);
                        break;

                    case MySqlPanel.Settings.UserId:
                        connectionInfo.Add(MySqlPanel.CustomId.UserName, element.Value);
                        break;

                    case MySqlPanel.Settings.Password:
                        connectionInfo.Add(MySqlPanel.CustomId.Password, element.Value);
                        break;

                    // Dropped because BuildConnectionString always writes the provider from
                    // ProviderName.
                    case MySqlPanel.Settings.Provider:
                        //do nothing, this parameter is managed in code
                        break;

                    default:
                        remainingParts.Add(element);
                        break;
                }
            }

            // Known values become escaped "id:value" pairs joined by ';', for example
            // "server:h;user:u".
            parsedValues = connectionInfo.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            // Unrecognised settings are kept as escaped "key=value" pairs so they can come back as
            // the rest argument. The set does not keep the input order.
            rest = remainingParts.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        /// <summary>
        /// AppendKeyValuePair quotes the value when needed, so a ';' inside a password does not
        /// split the string. Every pair ends with ';'.
        /// </summary>
        private static void AppendSetting(StringBuilder builder, string key, string value)
        {
            var pair = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(pair, key, value);
            builder.Append(pair).Append(';');
        }

        /// <summary>
        /// The provider and data source are always written. The database, user and password are
        /// skipped when null or empty. For example, server "h" and user "u" give
        /// "provider=MYSQL;data source=h;user id=u;".
        /// </summary>
        private string BuildConnectionString(string server, string user, string pwd, string database, string rest)
        {
            var res = new StringBuilder();
            AppendSetting(res, MySqlPanel.Settings.Provider, ProviderName);
            AppendSetting(res, MySqlPanel.Settings.DataSource, server);
            if (!string.IsNullOrEmpty(database))
            {
                AppendSetting(res, MySqlPanel.Settings.Database, database);
            }
            if (!string.IsNullOrEmpty(user))
            {
                AppendSetting(res, MySqlPanel.Settings.UserId, user);
            }
            if (!string.IsNullOrEmpty(pwd))
            {
                AppendSetting(res, MySqlPanel.Settings.Password, pwd);
            }
            // Appended as is, after the trailing ';' of the last pair, so rest must already be in
            // connection-string form.
            if (!string.IsNullOrEmpty(rest))
            {
                res.Append(rest);
            }
            return res.ToString();
        }

        /// <summary>
        /// Builds a connection string.
        /// </summary>
        /// <param name="server">The server value.</param>
        /// <param name="user">The user name.</param>
        /// <param name="pwd">The password.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The string to append.</param>
        /// <returns>The connection string.</returns>
        [Command]
        [return: CommandParameter("connection")]
        public string Build(string server, [Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            return BuildConnectionString(server, user, pwd, database, rest);
        }

        /// <summary>
        /// Builds a connection string and tests it.
        /// </summary>
        /// <param name="server">The server value.</param>
        /// <param name="user">The user name.</param>
        /// <param name="pwd">The password.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The string to append.</param>
        /// <returns>The connection string.</returns>
        [Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(string server,[Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            // The string is built once, so the tested value is exactly the one returned.
            var res = BuildConnectionString(server, user, pwd, database, rest);
            ProviderPanel.TestConnection(res);
            return res;
        }

        /// <summary>
        /// Tests the connection.
        /// </summary>
        /// <param name="server">The server value.</param>
        /// <param name="user">The user name.</param>
        /// <param name="pwd">The password.</param>
        /// <param name="database">The database name.</param>
        /// <param name="rest">The string to append.</param>
        [Command]
        public void Test(string server, [Optional]string user, [Optional]string pwd, string database, [Optional]string rest)
        {
            ProviderPanel.TestConnection(BuildConnectionString(server, user, pwd, database, rest));
        }
    }
}
