/*
 * Seeds the storage database with 29 named system styles inside one transaction. Apply runs a
 * first script, then reuses the same command with a second, parameterised script once for each
 * entry that Styles yields. Each execution binds the style name and the UTF-8 bytes of its
 * resource text. Any failure rolls back the whole transaction and rethrows, so either every style
 * is written or none is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace QuaveRen.Server.Host.Upgrading
{
    /// <summary>
    /// Adds system styles ("Flat", "Flat Light", "Grid", "Grid Light", "Light", "Style 01"-"Style 24")
    /// </summary>
    internal class StyleFixer : IDatabaseFix
    {
        /// <summary>
        /// Gets an enumeration of default styles.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Styles
        {
            // Each enumeration yields the pairs afresh in this order, which is also the order rows
            // are inserted, and reads each resource text as its pair is produced.
            get
            {
                yield return new KeyValuePair<string, string>("Flat", Resources.Flat);
                yield return new KeyValuePair<string, string>("Flat Light", Resources.Flat_Light);
                yield return new KeyValuePair<string, string>("Grid", Resources.Grid);
                yield return new KeyValuePair<string, string>("Grid Light", Resources.Grid_Light);
                yield return new KeyValuePair<string, string>("Light", Resources.Light);
                yield return new KeyValuePair<string, string>("Style 01", Resources.Style_01);
                yield return new KeyValuePair<string, string>("Style 02", Resources.Style_02);
                yield return new KeyValuePair<string, string>("Style 03", Resources.Style_03);
                yield return new KeyValuePair<string, string>("Style 04", Resources.Style_04);
                yield return new KeyValuePair<string, string>("Style 05", Resources.Style_05);
                yield return new KeyValuePair<string, string>("Style 06", Resources.Style_06);
                yield return new KeyValuePair<string, string>("Style 07", Resources.Style_07);
                yield return new KeyValuePair<string, string>("Style 08", Resources.Style_08);
                yield return new KeyValuePair<string, string>("Style 09", Resources.Style_09);
                yield return new KeyValuePair<string, string>("Style 10", Resources.Style_10);
                yield return new KeyValuePair<string, string>("Style 11", Resources.Style_11);
                yield return new KeyValuePair<string, string>("Style 12", Resources.Style_12);
                yield return new KeyValuePair<string, string>("Style 13", Resources.Style_13);
                yield return new KeyValuePair<string, string>("Style 14", Resources.Style_14);
                yield return new KeyValuePair<string, string>("Style 15", Resources.Style_15);
                yield return new KeyValuePair<string, string>("Style 16", Resources.Style_16);
                yield return new KeyValuePair<string, string>("Style 17", Resources.Style_17);
                yield return new KeyValuePair<string, string>("Style 18", Resources.Style_18);
                yield return new KeyValuePair<string, string>("Style 19", Resources.Style_19);
                yield return new KeyValuePair<string, string>("Style 20", Resources.Style_20);
                yield return new KeyValuePair<string, string>("Style 21", Resources.Style_21);
                yield return new KeyValuePair<string, string>("Style 22", Resources.Style_22);
                yield return new KeyValuePair<string, string>("Style 23", Resources.Style_23);
                yield return new KeyValuePair<string, string>("Style 24", Resources.Style_24);
            }
        }

        /// <summary>
        /// Applies the fix to database.
        /// </summary>
        public void Apply(IDbConnection connection)
        {
            // Checked first so that no transaction is started for a null connection.
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            // Every execution below is enlisted in this transaction, so the first script and all
            // inserts commit or roll back together.
            var transaction = connection.BeginTransaction();
            try
            {
                var command = connection.CreateCommand();
                command.Transaction = transaction;

                // Runs before any parameter is added to the command, so this script executes
                // without parameters.
                command.CommandText = Scripts.Storage_201009271;
                command.ExecuteNonQuery();

                // From here the same command object is reused. Only CommandText changes, and the
                // parameters added next stay attached for every execution.
                command.CommandText = Scripts.Storage_201009272;

                IDbDataParameter paramName = CreateParameter(command, "$name", DbType.String);
                IDbDataParameter paramStyle = CreateParameter(command, "$style", DbType.Binary);
                IDbDataParameter paramCreationDate = CreateParameter(command, "$creationDate", DbType.DateTime);
                IDbDataParameter paramModifiedDate = CreateParameter(command, "$modifiedDate", DbType.DateTime);
                IDbDataParameter paramCreatedBy = CreateParameter(command, "$createdBy", DbType.String);
                IDbDataParameter paramModifiedBy = CreateParameter(command, "$modifiedBy", DbType.String);

                // The time is read once, so all 29 rows get the same local creation and modified
                // time.
                paramCreationDate.Value = paramModifiedDate.Value = DateTime.Now;
                // A fixed author string is written as both creator and modifier of every style.
                paramModifiedBy.Value = paramCreatedBy.Value = "GrapeCity Inc.";
                
                // Only the name and style values change on each pass. For example, the first pass
                // binds "Flat" with the UTF-8 bytes of Resources.Flat and executes; 29 passes run
                // in all.
                foreach (var style in Styles)
                {
                    paramName.Value = style.Key;
                    // The $style parameter is declared Binary, so the resource text is stored as
                    // UTF-8 bytes rather than as a string.
                    paramStyle.Value = Encoding.UTF8.GetBytes(style.Value);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                // Undoes the first script and any rows already inserted, then rethrows the
                // original exception to the caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Crates and initializes a parameter.
        /// </summary>
        private static IDbDataParameter CreateParameter(IDbCommand command, string name, DbType type)
        {
            // The parameter is added to the command's collection and then returned, so the caller
            // can set its Value before each execution without adding it again.
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            command.Parameters.Add(param);
            return param;
        }
    }
}
