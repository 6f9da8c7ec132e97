/*
 * Rewrites the gzip-compressed model blobs in two storage tables, ModelData.Data and
 * ModelDraft.Model. Each blob is decompressed, passed through ModelBindingsPatcher.Patch and
 * compressed back into the same row. Apply runs both passes and then sets the stored version to 5,
 * committing once at the end and rolling back if anything throws.
 */
using System;
using System.Data;

using QuaveRen.Server.Extensions;
using QuaveRen.Server.Share;

namespace QuaveRen.Server.Host.Upgrading
{
    internal class ModelBindingsFixer : IDatabaseFix
    {
        public void Apply(IDbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            var transaction = connection.BeginTransaction();
            try
            {
                PatchModel(connection, transaction, "ModelData", "Id", "Data");
                PatchModel(connection, transaction, "ModelDraft", "Id", "Model");
                var versionCommand = connection.CreateCommand();
                versionCommand.Transaction = transaction;
                // The literal 5 matches this fixer's key in the storage patch list, so after the
                // commit DatabaseFixer no longer selects it.
                versionCommand.CommandText = "UPDATE [DBVersion] SET [Version] = 5";
                versionCommand.ExecuteNonQuery();
                transaction.Commit();                
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        private static IDbDataParameter CreateParameter(IDbCommand command, string name)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Table and column names are formatted straight into the SQL, so only the constant names
        /// from Apply reach it. Each row gets its own UPDATE, built and run while the reader is
        /// still iterating and matched on the id value read from that row.
        /// </summary>
        private static void PatchModel(IDbConnection connection, IDbTransaction transaction, string tableName, string idColumnName, string modelColumnName)
        {
            var selectCommand = connection.CreateCommand();
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = string.Format("SELECT [{0}],[{1}] FROM [{2}]", idColumnName, modelColumnName, tableName);
            using (var reader = selectCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    var modelId = reader[idColumnName];
                    // A NULL value in the model column cannot be cast to byte[], so it throws and
                    // the whole fixer rolls back.
                    var model = (byte[])reader[modelColumnName];
                    model = model.DecompressGZip();
                    model = ModelBindingsPatcher.Patch(model);
                    var updateCommand = connection.CreateCommand();
                    updateCommand.CommandText = string.Format("UPDATE [{0}] SET [{1}] = @modelData WHERE [{2}] = @modelId", tableName, modelColumnName, idColumnName);
                    var modelIdParameter = CreateParameter(updateCommand, "@modelId");
                    modelIdParameter.Value = modelId;
                    var modelDataParameter = CreateParameter(updateCommand, "@modelData");
                    modelDataParameter.Value = model.CompressGZip();
                    updateCommand.ExecuteNonQuery();
                }
            }
        }        
    }
}
