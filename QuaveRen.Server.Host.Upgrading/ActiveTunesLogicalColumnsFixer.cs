/*
 * Rewrites the computed-column expressions of four logical columns in the stored semantic model,
 * then marks the database as version 11. Apply reads the GZip-compressed model from the ModelData
 * row with Id 1 and decompresses it. It passes the bytes to PatchModel, compresses the result
 * again and writes it back to the same row. The version update and the commit happen only after
 * that, and any exception rolls the transaction back and rethrows. PatchModel returns bytes that
 * do not parse as XML unchanged, so such a model is written back as it was and the version still
 * advances.
 */
using System;
using System.Data;
using QuaveRen.Server.Extensions;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using XmlNamespaceManager = System.Xml.XmlNamespaceManager;

namespace QuaveRen.Server.Host.Upgrading
{
    internal class ActiveTunesLogicalColumnsFixer : IDatabaseFix
    {
        /// <summary>
        /// These XML namespaces are bound to the dsv, sm and xsd prefixes used by the XPath queries
        /// in PatchModel.
        /// </summary>
        private const string DataSourceViewNamespace = "http://www.datadynamics.com/schemas/2008/9/datasourceview";
        private const string SemanticModelNamespace = "http://www.datadynamics.com/schemas/2008/9/semanticmodeling";
        private const string XsdNameSpace = "http://www.w3.org/2001/XMLSchema";

        public void Apply( IDbConnection connection )
        {
            if( connection == null )
            {
                throw new ArgumentNullException( "connection" );
            }

            var transaction = connection.BeginTransaction();
            try
            {
                var selectcommand = connection.CreateCommand();
                selectcommand.Transaction = transaction;
                // Only the row with Id 1 is patched. If that row is missing, the loop body never
                // runs and only the version is updated.
                selectcommand.CommandText = "SELECT [Data] FROM [ModelData] WHERE [Id] = 1";
                using( var reader = selectcommand.ExecuteReader() )
                {
                    while( reader.Read() )
                    {
                        var bytes = (byte[]) reader[ "Data" ];
                        bytes = bytes.DecompressGZip();
                        bytes = PatchModel( bytes );

                        var updateCommand = connection.CreateCommand();
                        updateCommand.CommandText = "UPDATE [ModelData] SET [Data] = @modelData WHERE [Id] = 1";
                        var modelData = CreateParameter( updateCommand, "@modelData" );
                        modelData.Value = bytes.CompressGZip();

                        updateCommand.ExecuteNonQuery();
                    }
                }

                var updatecommand = connection.CreateCommand();
                updatecommand.Transaction = transaction;
                // The version update is inside the transaction, so it is rolled back together with
                // the model change if anything fails.
                updatecommand.CommandText = "UPDATE [DBVersion] SET [Version] = 11";
                updatecommand.ExecuteNonQuery();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Loads the model XML, replaces the ComputedColumnExpression of the named columns, and
        /// returns the document saved again as UTF-8.
        /// </summary>
        private static byte[] PatchModel( byte[] modelBytes )
        {
            XDocument doc;
            using ( var ms = new MemoryStream( modelBytes ) )
            {
                try
                {
                    // A null XmlResolver keeps the reader from fetching external DTDs or entities
                    // while it loads.
                    doc = XDocument.Load( new XmlTextReader( ms ) { XmlResolver = null } );
                }
                catch
                {
                    // Input that cannot be parsed is returned unchanged, so the caller writes back
                    // the original model.
                    return modelBytes;
                }

                var manager = new XmlNamespaceManager( new NameTable() );
                manager.AddNamespace( "dsv", DataSourceViewNamespace );
                manager.AddNamespace( "sm", SemanticModelNamespace );
                manager.AddNamespace( "xsd", XsdNameSpace );
                // Selects the table definitions. Each one is a child of the choice under the
                // DataSource element of the data-source view schema and is found by its name
                // attribute.
                var dsvElements = doc.XPathSelectElements( "//sm:SemanticModel/dsv:DataSourceView/dsv:Schema/xsd:schema/xsd:element[@name=\"DataSource\"]/xsd:complexType/xsd:choice/*", manager );

                // Finds the table element by name, then its column element, and overwrites that
                // column's ComputedColumnExpression. A missing table or a missing expression
                // attribute leaves the document as it is.
                Action< string, string, string > assignQuery = ( elementName, columnName, query ) =>
                {
                    var dsvElement = dsvElements.FirstOrDefault( x => x.Attribute( "name" ).Value.ToString() == elementName );
                    if( dsvElement != null )
                    {
                        XElement columnElement = dsvElement.XPathSelectElement( string.Format("./xsd:complexType/xsd:sequence/xsd:element[@name=\"{0}\"]", columnName), manager );
                        XAttribute expressionAttribute = columnElement.Attributes().FirstOrDefault( x => x.Name.LocalName == "ComputedColumnExpression" );
                        if( expressionAttribute != null )
                        {
                            expressionAttribute.SetValue( query );
                        }
                    }
                };
                // Column names use XML name encoding, where _x0020_ stands for a space, so
                // Full_x0020_Name is the "Full Name" column. The expressions use || to join
                // strings.
                assignQuery( "_Employee", "Full_x0020_Name", "[Employee].[FirstName] || ' ' || [Employee].[LastName]" );
                assignQuery( "_Customer", "Full_x0020_Name", "[Customer].[FirstName] || ' ' || [Customer].[LastName]" );
                assignQuery( "_InvoiceLine", "Extended_x0020_Price", "[InvoiceLine].[Quantity] * [InvoiceLine].[UnitPrice]" );
                // Formats milliseconds as minutes:seconds. For example, 185000 ms is 185 seconds:
                // the minutes part is 3, and the seconds part 5 becomes '005' and then '05'
                // through SUBSTR(...,-2,2), so the result is 3:05.
                assignQuery( "_Track", "Length", "cast(([Track].[Milliseconds]/1000.0)/60 as int) || ':' || SUBSTR('00' || cast(([Track].[Milliseconds]/1000.0) % 60 as int),-2,2)" );

                var stream = new MemoryStream();
                doc.Save( new StreamWriter( stream, Encoding.UTF8 ) );
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The parameter has no explicit DbType, so the provider infers it from the byte array
        /// assigned to it.
        /// </summary>
        private static IDbDataParameter CreateParameter( IDbCommand command, string name )
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            command.Parameters.Add( parameter );
            return parameter;
        }
    }
}
