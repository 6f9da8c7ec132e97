/*
 * Provides a generic connection form for a provider given by name, holding the provider-specific
 * part of the connection string as one free-text value. Parse takes the dictionary prepared by
 * ConnectionStringDialog, which adds the raw string under ConnectionString, and separates that
 * value from the other settings. The Build, BuildAndTest and Test commands put a provider setting
 * in front of the text, and the last two also test it through the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using JetBrains.Annotations;

namespace QuaveRen.Server.Management.Controls.Connection
{
    internal class CustomDataProviderPanel : ProviderPanel
    {
        private static class CustomId
        {
            public const string ConnectionString = "connectionString";
        }

        private static class Settings
        {
            public const string Provider = "provider";
            public const string ConnectionString = "ConnectionString";
        }

        private readonly string _providerName;

        /// <summary>
        /// A null or empty name throws, because the name is written into every built connection
        /// string and serves as both the provider name and the display name.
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
            get
            {
                return _providerName;
            }
        }

        public override string ProviderFriendlyName
        {
            get
            {
                return _providerName;
            }
        }

        protected override string InstanceType
        {
            get { return "SideWinder.CustomDataProvider"; }
        }

        protected override Control CreateContent()
        {
            Table table = new Table().Apply(x => x.Style.Add(HtmlTextWriterStyle.Width, "100%"));

            // Header row holding the connection-string label, styled as a section.
            var row = table.CreateRow(new KeyValuePair<int, Control>(1, new Label { Text = SR.CustomDataProviderPanel_ConnectionString }));
            row.Apply(x => x.CssClass = Css.Section);
            row = table.CreateRow();
            // A multi-line text area rather than a text box, tagged with the cid that Parse uses
            // as the key of its single parsed value.
            var txt = new HtmlTextArea();
            txt.Attributes.Add("cid", CustomId.ConnectionString);
            row.CreateCell(txt.WrapInput())
                .Apply(x => x.CssClass = Css.PropertyValue);

            return table;
        }

        public override void Parse(IDictionary<string, string> dictionary, out string parsedValues, out string rest)
        {
            var customDict = new Dictionary<string, string>();
            var restDict = new HashSet<KeyValuePair<string, string>>();

            // Only the ConnectionString key moves to the form. Every other setting except provider
            // lands in rest.
            foreach (var item in dictionary)
            {
                switch (item.Key)
                {
                    case Settings.Provider:
                        // always excluded
                        break;
                    case Settings.ConnectionString:
                        customDict.Add(CustomId.ConnectionString, item.Value);
                        break;
                    default:
                        restDict.Add(item);
                        break;
                }
            }

            parsedValues = customDict.Select(x => new[] { x.Key, x.Value }.JoinEscaped(':')).JoinEscaped(';');
            rest = restDict.Select(x => new[] { x.Key, x.Value }.JoinEscaped('=')).JoinEscaped(';');
        }

        /// <summary>
        /// The text is appended unchanged, with no separator after it, so rest follows it directly.
        /// For example, provider name P, text "a=1;" and rest "b=2" give "provider=P;a=1;b=2".
        /// </summary>
        private string BuildConnectionString(string connectionString, string rest)
        {
            var result = new StringBuilder();
            result.AppendFormat("{0}={1};", Settings.Provider, ProviderName);
            result.Append(connectionString);
            if (!string.IsNullOrEmpty(rest))
            {
                result.Append(rest);
            }

            return result.ToString();
        }

        [UsedImplicitly, Command]
        [return: CommandParameter("connection")]
        public string Build(string connectionString, [Optional]string rest)
        {
            return BuildConnectionString(connectionString, rest);
        }

        [UsedImplicitly, Command]
        [return: CommandParameter("connection")]
        public string BuildAndTest(string connectionString, [Optional]string rest)
        {
            // Returned only if the test connection opens and reads the schema; otherwise the
            // exception reaches the caller.
            string longConnectionString = BuildConnectionString(connectionString, rest);
            TestConnection(longConnectionString);
            return longConnectionString;
        }

        [UsedImplicitly, Command]
        public void Test(string connectionString, [Optional]string rest)
        {
            TestConnection(BuildConnectionString(connectionString, rest));
        }
    }
}
