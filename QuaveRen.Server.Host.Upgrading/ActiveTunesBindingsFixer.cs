/*
 * Runs one stored storage upgrade script inside a transaction, passing it the sample model text as
 * UTF-8 bytes compressed with GZip in the @modelData parameter. Any failure rolls the transaction
 * back and rethrows, so the database is left as it was.
 */
using System;
using System.Data;
using QuaveRen.Server.Extensions;
using System.Text;

namespace QuaveRen.Server.Host.Upgrading
{
    internal class ActiveTunesBindingsFixer : IDatabaseFix
    {
        public void Apply( IDbConnection connection )
        {
            if( connection == null )
            {
                throw new ArgumentNullException( "connection" );
            }

            var transaction = connection.BeginTransaction();
            try
            {
                var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = Scripts.Storage_20120920;
                var modelData = CreateParameter( command, "@modelData" );
                // The sample text is stored compressed, so a reader must GZip-decompress the value
                // and decode it as UTF-8 to get the text back.
                modelData.Value = Encoding.UTF8.GetBytes (Resources.ActiveTunes__Sample).CompressGZip();

                command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// The parameter gets only a name. Its DbType is left for the provider to infer from the
        /// value assigned later.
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
