/*
 * Base for the per-provider connection forms. Subclasses supply the form content, a parser from
 * connection settings to form values, and commands that build connection strings. OnInit adds the
 * subclass content to the control tree, RenderScript registers a client initialize call, and
 * TestConnection checks a built string by opening it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.Server.Management.Servicing;

namespace QuaveRen.Server.Management.Controls.Connection
{
    internal abstract class ProviderPanel : CommandBasedCallbackableControl, IStatusProvider
    {
        // ReSharper disable InconsistentNaming
        protected static class Css
        {
            /// <summary>
            /// CSS class names applied to the form cells. The indented one combines two classes.
            /// </summary>
            public const string Section = "section-name";
            public const string PropertyName = "property-name";
            public const string IndentedPropertyName = "property-name indented";
            public const string PropertyValue = "property-value";
        }
        // ReSharper restore InconsistentNaming

        public abstract string ProviderName { get; }

        public abstract string ProviderFriendlyName { get; }

        /// <summary>
        /// Sealed, so every panel shares one client script. ResourceScriptType names this base type
        /// for that script.
        /// </summary>
        protected sealed override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.ConnectionProviders.js";
            }
        }

        protected override Type ResourceScriptType
        {
            get
            {
                return typeof (ProviderPanel);
            }
        }

        [ClientProperty("StatusListener")]
        public IStatusListener Listener { get; set; }

        [ClientProperty("BusyIndicatorContainerSelector")]
        [DefaultValue(null)]
        public string BusyIndicatorContainerSelector { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(CreateContent());
        }

        protected override void RenderScript()
        {
            var input = this.ToExpression().Invoke("initialize");
            Page.ClientScript.RegisterClientScriptBlock(GetType(), InstanceName + "_initialize",
                ScriptWriter.Write(input), true);
            base.RenderScript();
        }

        protected abstract Control CreateContent();

        /// <summary>
        /// Splits resolved settings into cid-keyed form values and leftover settings, each returned
        /// as a joined string.
        /// </summary>
        public abstract void Parse(IDictionary<string, string> dictionary, out string parsedValues, out string rest);

        /// <summary>
        /// Opens a connection on a data source named "ds" and reads its original schema. Any
        /// failure propagates to the caller, and the using block disposes the connection either
        /// way.
        /// </summary>
        protected static void TestConnection(string connectionString)
        {
            using (var connection = GeneratorFactory.CreateDataSource("ds", connectionString).CreateConnection())
            {
                connection.Open();
                connection.GetDataSourceSchema(SchemaType.Original);
            }
        }
    }
}
