/*
 * Reads three XML schemas (data source, data source view and semantic modeling) out of the
 * assembly's resources and parses each one into an XmlSchema. Schemas fetches the raw schema text
 * by resource key through a single shared ResourceManager. Schema parses that text on first access
 * and keeps the result in a static field. Later accesses return the cached object.
 */
using System.IO;
using System.Xml.Schema;
using QuaveRen.DataModel.SemanticModeling.Resources;
using System.Diagnostics.CodeAnalysis;

namespace QuaveRen.DataModel.SemanticModeling.Resources
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "FxResources.QuaveRen.DataModel.SemanticModeling.Schema")]
    [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", Scope = "type")]
    internal class Schema
    {
        /// <summary>
        /// Each field holds a parsed schema, and null means it has not been read yet. A parse that
        /// throws never reaches the assignment, so the field stays null and the next access tries
        /// again.
        /// </summary>
        private static XmlSchema DataSourceSchema;
        private static XmlSchema DataSourceViewSchema;
        private static XmlSchema SemanticModelingSchema;

        internal static XmlSchema DataSource
        {
            get
            {
                // The first access pays for the resource lookup and the parse; every later access
                // skips straight to the return.
                if (DataSourceSchema == null)
                {
                    DataSourceSchema = ReadSchema(Schemas.DataSourceSchema);
                }

                return DataSourceSchema;
            }
        }

        internal static XmlSchema DataSourceView
        {
            get
            {
                if (DataSourceViewSchema == null)
                {
                    DataSourceViewSchema = ReadSchema(Schemas.DataSourceViewSchema);
                }

                return DataSourceViewSchema;
            }
        }

        internal static XmlSchema SemanticModeling
        {
            get
            {
                if (SemanticModelingSchema == null)
                {
                    SemanticModelingSchema = ReadSchema(Schemas.SemanticModelingSchema);
                }

                return SemanticModelingSchema;
            }
        }

        /// <summary>
        /// Wraps the schema text in a StringReader and parses it with no validation handler, so
        /// schema errors surface as an exception instead of callbacks. The reader is disposed once
        /// Read returns, which is fine because the returned XmlSchema is already fully built. If
        /// the resource is missing, GetString returns null and the StringReader constructor throws
        /// ArgumentNullException.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        private static XmlSchema ReadSchema(string schemaString)
        {
            using (var stringReader = new StringReader(schemaString))
            {
                return XmlSchema.Read(stringReader, null);
            }
        }
    }
}

namespace QuaveRen.DataModel.SemanticModeling.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Schemas {
        /// <summary>
        /// Created on the first ResourceManager access and then reused for every lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Stays null unless Culture is set; with a null culture, GetString resolves against the
        /// current thread's UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Schemas() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuaveRen.DataModel.SemanticModeling.Resources.Schemas", typeof(Schemas).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the data source schema.
        /// </summary>
        internal static string DataSourceSchema {
            get {
                // The key passed to GetString must match the resource name in the Schemas resource
                // file exactly. Each of the three properties uses its own property name as the
                // key.
                return ResourceManager.GetString("DataSourceSchema", resourceCulture);
            }
        }

        internal static string DataSourceViewSchema
        {
            get
            {
                return ResourceManager.GetString("DataSourceViewSchema", resourceCulture);
            }
        }

        internal static string SemanticModelingSchema
        {
            get
            {
                return ResourceManager.GetString("SemanticModelingSchema", resourceCulture);
            }
        }
    }
}
