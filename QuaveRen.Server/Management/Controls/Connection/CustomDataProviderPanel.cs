/*
 * Provides a connection panel for a provider whose name is supplied at construction, where the
 * user types a whole connection string into one text area. Parse splits an incoming settings
 * dictionary into the text-area value and the leftover pairs. Build, BuildAndTest and Test all go
 * through BuildConnectionString, which puts the provider setting first and appends the leftovers.
 * BuildAndTest and Test also pass the result to TestConnection, so any exception it throws reaches
 * the caller.
 */
namespace QuaveRen.Server.Management.Controls.Connection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    using QuaveRen.Server.Management.Resources;

    internal class CustomDataProviderPanel : ProviderPanel
    {
        private readonly string _providerName;

        /// <summary>
        /// The name is both the provider value written into every built string and the displayed
        /// name, so a null or empty name is rejected here.
        /// </summary>
        public CustomDataProviderPanel(string providerName)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                throw new ArgumentException("providerName");
            }

            _providerName = providerName;
        }

        public override string ProviderName
        {
            get { return _providerName; }
        }

        public override string ProviderFriendlyName
        {
            get { return _providerName; }
        }

        protected override string InstanceType
        {
            get { return "SideWinder.CustomDataProvider"; }
        }

        protected override Control CreateContent()
        {
            Table table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

            table.CreateRow(new KeyValuePair<int, Control>(1, new Label { Text = SR.CustomDataProviderPanel_ConnectionString })).Apply(x => x.CssClass = "section-name");
            var textAreaRow = table.CreateRow();
            HtmlTextArea connectionStringTextArea = new HtmlTextArea();
            // The cid value is the same CustomId key that Parse writes into parsedValues, which
            // links the parsed connection string to this text area.
            connectionStringTextArea.Attributes.Add("cid", CustomId.ConnectionString);
            textAreaRow
                .CreateCell(connectionStringTextArea.WrapInput())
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
                // A string switch compares exactly, so only the key "ConnectionString" in this
                // casing is taken; a key such as "connectionstring" falls to the default branch
                // and goes into rest.
                switch (pair.Key)
                {
                    case Settings.ConnectionString:
                        values.Add(CustomId.ConnectionString, pair.Value);
                        break;
                    // The incoming provider entry is dropped because BuildConnectionString writes
                    // it again from ProviderName.
                    case Settings.Provider:
                        break;
                    default:
                        other.Add(pair);
                        break;
                }
            }

            // For example, {ConnectionString: "a", x: "1"} gives parsedValues made from the pair
            // "connectionString" and "a" joined by ':', and rest made from "x" and "1" joined by
            // '='.
            parsedValues = values.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            rest = other.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        private string BuildConnectionString(string connectionString, string rest)
        {
            var builder = new System.Text.StringBuilder();

            builder.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
            // The user's text is appended as typed and no separator is inserted after it, so rest
            // only starts a new pair if that text ends with ';'.
            builder.Append(connectionString);

            if (!string.IsNullOrEmpty(rest))
            {
                builder.Append(rest);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The connection string.</returns>
        [Command]
        [return: CommandParameter("connection")]
        public string Build(string connectionString, [Optional] string rest)
        {
            return BuildConnectionString(connectionString, rest);
        }

        /// <summary>
        /// Validates the connection string, and builds the connection string basing on the passed parameters only in 
        /// case if the validation succeeded.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <returns>The valid connection string.</returns>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(string connectionString, [Optional] string rest)
        {
            var result = BuildConnectionString(connectionString, rest);
            // The test runs before the string is returned, so a caller gets a result only when
            // TestConnection returns normally.
            TestConnection(result);
            return result;
        }

        /// <summary>
        /// Validates the connection string basing on the passed parameters.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="rest">The other connection attributes.</param>
        /// <exception cref="InformationException">The validation failed.</exception>
        [Command]
        public void Test(string connectionString, [Optional] string rest)
        {
            TestConnection(BuildConnectionString(connectionString, rest));
        }

        #region Nested types

        /// <summary>
        /// Holds the field ids shared by the text area and the parsedValues output.
        /// </summary>
        private static class CustomId
        {
            public const string ConnectionString = "connectionString";
        }

        /// <summary>
        /// Holds the connection-string keywords; note that this key is "ConnectionString" while the
        /// field id in CustomId is "connectionString".
        /// </summary>
        private static class Settings
        {
            public const string Provider = "provider";

            public const string ConnectionString = "ConnectionString";
        }
        #endregion
    }
}
