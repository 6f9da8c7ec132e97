namespace QuaveRen.Server.Management.Controls.Connection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using QuaveRen.Server.Management.Resources;

    /// <summary>
    /// Implements the control which provides specialized UI for MS SQL database connection.
    /// </summary>
    internal class MsSqlPanel : ProviderPanel
    {
        /// <summary>
        /// Gets the provider name.
        /// </summary>
        public override string ProviderName
        {
            get { return "SQLCLIENT"; }
        }

        /// <summary>
        /// Gets the provider friendly name.
        /// </summary>
        public override string ProviderFriendlyName
        {
            get { return SR.MsSqlPanel_ProviderFriendlyName; }
        }

        /// <summary>
        /// Gets the instance type.
        /// </summary>
        protected override string InstanceType
        {
            get { return "SideWinder.MsSqlProvider"; }
        }

        /// <summary>
        /// When implemented is responsible the building control hierarchy.
        /// </summary>
        /// <returns>
        /// The control hierarchy.
        /// </returns>
        protected override Control CreateContent()
        {
            var authSchemeSelector = new RadioButtonList()
                .AddAttribute("cid", CustomId.Auth);
            authSchemeSelector.Items.Add(new ListItem(SR.MsSqlPanel_UseWindowsAuthentication, AuthSchema.Sspi));
            authSchemeSelector.Items.Add(new ListItem(SR.MsSqlPanel_UseServerAuthentication, AuthSchema.Sql));
            // Index 1 is the server authentication item, so SQL is preselected.
            authSchemeSelector.SelectedIndex = 1;

            Table table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

            var serverRow = table.CreateRow();
            serverRow
                .CreateCell(new Label { Text = SR.MsSqlPanel_ServerName })
                .Apply(x => x.CssClass = "property-name");
            serverRow
                .CreateCell(new TextBox().AddAttribute("cid", CustomId.ServerName).WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            var databaseRow = table.CreateRow();
            databaseRow
                .CreateCell(new Label { Text = SR.MsSqlPanel_ConnectToDatabase })
                .Apply(x => x.CssClass = "property-name");
            databaseRow
                .CreateCell(new TextBox().AddAttribute("cid", CustomId.DatabaseName).WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            table.CreateRow(new KeyValuePair<int, Control>(2, new Label { Text = SR.MsSqlPanel_LogOnToServer }))
                .Apply(x => x.CssClass = "section-name");

            table.CreateRow().CreateCell(authSchemeSelector, 2);

            var userNameRow = table.CreateRow();
            userNameRow
                .CreateCell(new Label { Text = SR.MsSqlPanel_UserNamePrompt })
                .Apply(x => x.CssClass = "property-name indented");
            userNameRow
                .CreateCell(new TextBox().AddAttribute("cid", CustomId.UserName).WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            var passwordRow = table.CreateRow();
            passwordRow
                .CreateCell(new Label { Text = SR.MsSqlPanel_PasswordPrompt })
                .Apply(x => x.CssClass = "property-name indented");
            passwordRow
                .CreateCell(
                        new TextBox { TextMode = TextBoxMode.Password }
                            .AddAttribute("cid", CustomId.Password).WrapInput())
                    .Apply(x => x.CssClass = "property-value");

            return table;
        }

        /// <summary>
        /// Parses the specified dictionary producing the portion of options which can be maintained by this control.
        /// </summary>
        /// <param name="dictionary">The dictionary with option values.</param>
        /// <param name="parsedValues">The value of parsed options.</param>
        /// <param name="rest">The rest.</param>
        public override void Parse(
            IDictionary<string, string> dictionary,
            out string parsedValues,
            out string rest)
        {
            var values = new Dictionary<string, string>();
            var other = new HashSet<KeyValuePair<string, string>>();

            foreach (var pair in dictionary)
            {
                switch (pair.Key)
                {
                    case Settings.DataSource:
                        values.Add(CustomId.ServerName, pair.Value);
                        break;
                    case Settings.InitialCatalog:
                        values.Add(CustomId.DatabaseName, pair.Value);
                        break;
                    // The value of the integrated security pair is never read; the key alone
                    // selects SSPI, so "integrated security=false" still parses as Windows
                    // authentication.
                    case Settings.IntegratedSecurity:
                        values[CustomId.Auth] = AuthSchema.Sspi;
                        break;
                    case Settings.UserId:
                        // The indexer is used instead of Add so that user id and password can both
                        // set the scheme without colliding. A string with none of these keys and
                        // no integrated security leaves auth out of parsedValues.
                        values[CustomId.Auth] = AuthSchema.Sql;
                        values.Add(CustomId.UserName, pair.Value);
                        break;
                    case Settings.Password:
                        values[CustomId.Auth] = AuthSchema.Sql;
                        values.Add(CustomId.Password, pair.Value);
                        break;
                    case Settings.Provider:
                        break;
                    default:
                        other.Add(pair);
                        break;
                }
            }

            parsedValues = values.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            rest = other.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        private string BuildConnectionString(
            string server,
            string auth,
            string user,
            string pwd,
            string catalog,
            string rest)
        {
            var builder = new StringBuilder();

            builder.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
            // data source is always written, even when server is null or empty.
            builder.AppendFormat("{0}={1};", Settings.DataSource, server);

            if (!string.IsNullOrEmpty(catalog))
            {
                builder.AppendFormat("{0}={1};", Settings.InitialCatalog, catalog);
            }

            // auth must be exactly "SSPI" or "SQL", the values of the radio list. Any other value,
            // including null, throws NotSupportedException before a string is returned. With SSPI,
            // user and pwd are ignored even when they are filled in.
            switch (auth)
            {
                case AuthSchema.Sspi:
                    builder.AppendFormat("{0}={1};", Settings.IntegratedSecurity, AuthSchema.Sspi);
                    break;
                case AuthSchema.Sql:
                    // Under SQL authentication an empty user or password is left out. For example,
                    // server db1, catalog Sales, user u1 and pwd p give "provider=SQLCLIENT;data
                    // source=db1;initial catalog=Sales;user id=u1;password=p;".
                    if (!string.IsNullOrEmpty(user))
                    {
                        builder.AppendFormat("{0}={1};", Settings.UserId, user);
                    }

                    if (!string.IsNullOrEmpty(pwd))
                    {
                        builder.AppendFormat("{0}={1};", Settings.Password, pwd);
                    }

                    break;
                default:
                    throw new NotSupportedException(string.Format("The '{0}' auth schema is not supported.", auth));
            }

            // rest from Parse has no trailing ';', so it ends the string unchanged.
            if (!string.IsNullOrEmpty(rest))
            {
                builder.Append(rest);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="server">The server name.</param>
        /// <param name="auth">The authentication scheme.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="catalog">The catalog name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The connection string.</returns>
        [Command]
        [return: CommandParameter("connection")]
        public string Build(
            string server,
            string auth,
            [Optional] string user,
            [Optional] string pwd,
            string catalog,
            [Optional] string rest)
        {
            return BuildConnectionString(server, auth, user, pwd, catalog, rest);
        }

        /// <summary>
        /// Validates the connection string, and builds the connection string basing on the passed parameters only in 
        /// case if the validation succeeded.
        /// </summary>
        /// <param name="server">The server name.</param>
        /// <param name="auth">The authentication scheme.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="catalog">The catalog name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The valid connection string.</returns>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(
            string server,
            string auth,
            [Optional] string user,
            [Optional] string pwd,
            string catalog,
            [Optional] string rest)
        {
            var connectionString = BuildConnectionString(server, auth, user, pwd, catalog, rest);
            // TestConnection runs first, so a failing test returns no string to the caller.
            TestConnection(connectionString);
            return connectionString;
        }

        /// <summary>
        /// Validates the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="server">The server name.</param>
        /// <param name="auth">The authentication scheme.</param>
        /// <param name="user">The user name used to log on to a server.</param>
        /// <param name="pwd">The password used to log on to a server.</param>
        /// <param name="catalog">The catalog name.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        public void Test(
            string server,
            string auth,
            [Optional] string user,
            [Optional] string pwd,
            string catalog,
            [Optional] string rest)
        {
            TestConnection(BuildConnectionString(server, auth, user, pwd, catalog, rest));
        }

        #region Nested types

        /// <summary>
        /// Values of the radio list items, also written as the integrated security value.
        /// </summary>
        private static class AuthSchema
        {
            public const string Sspi = "SSPI";

            public const string Sql = "SQL";
        }

        /// <summary>
        /// These values equal the cid attributes in CreateContent and the parameter names of Build,
        /// BuildAndTest and Test. DatabaseName is "catalog" to match the catalog parameter.
        /// </summary>
        private static class CustomId
        {
            public const string ServerName = "server";

            public const string UserName = "user";

            public const string Password = "pwd";

            public const string Auth = "auth";

            public const string DatabaseName = "catalog";
        }

        /// <summary>
        /// Lower-case keys that Parse compares exactly and case-sensitively; keys in any other
        /// casing end up in rest.
        /// </summary>
        private static class Settings
        {
            public const string Provider = "provider";

            public const string DataSource = "data source";

            public const string InitialCatalog = "initial catalog";

            public const string IntegratedSecurity = "integrated security";

            public const string UserId = "user id";

            public const string Password = "password";
        }
        #endregion
    }
}
