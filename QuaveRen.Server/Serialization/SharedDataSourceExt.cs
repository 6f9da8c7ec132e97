/*
 * Extension methods that turn a DataSource into an XML string and that encrypt or decrypt its
 * connection string in place. Encrypt and Decrypt both go through EncryptAction, which changes the
 * passed object and returns that same instance. They differ on failure: Encrypt logs and rethrows,
 * while Decrypt logs and returns the data source as it was.
 */
using System.Text;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Diagnostics;
using System;
using System.IO;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Serialization
{
    public static class SharedDataSourceExt
    {
        public static string ToXmlString(this DataSource data)
        {
            // Serializes through SharedDataSourceSerializer, then decodes the whole buffer as
            // UTF-8. That is the encoding the serializer sets on its writer.
            using (var stream = new MemoryStream())
            {
                SharedDataSourceSerializer.Serialize(data, stream);
                stream.Position = 0;
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Encrypts the connection string of the data source. 
        /// </summary>
        /// <param name="dataSource"><see cref="DataSource"/></param>
        /// <returns>Data source with encrypted connection string.</returns>
        public static DataSource Encrypt(this DataSource dataSource)
        {
            try
            {
                return EncryptAction(dataSource, true);
            }
            catch (Exception exc)
            {
                DiagContext.Global.TraceWarning("Failed to encrypt SharedDataSource: {0}", exc.Message);
                throw;
            }
        }

        /// <summary>
        /// Decrypts the connection string of the data source.
        /// </summary>
        /// <param name="dataSource"><see cref="DataSource"/></param>
        /// <returns>Data source with decrypted connection string.</returns>
        public static DataSource Decrypt(this DataSource dataSource)
        {
            try
            {
                return EncryptAction(dataSource, false);
            }
            catch (Exception exc)
            {
                DiagContext.Global.TraceWarning("Failed to decrypt SharedDataSource: {0}", exc.Message);
                // The new value is assigned only after Decrypt returns, so a failure leaves the
                // connect string exactly as it was. The caller gets back the object with its
                // stored value instead of an exception.
                return dataSource;
            }
        }

        private static DataSource EncryptAction(this DataSource dataSource, bool encrypt)
        {
            var connectionString = dataSource
                .IfNotNull(x => x.ConnectionProperties)
                .IfNotNull(x => x.ConnectString);

            // A null or empty connect string is left untouched, so neither Encrypt nor Decrypt is
            // called on it.
            if (!string.IsNullOrEmpty(connectionString))
            {
                dataSource.ConnectionProperties.ConnectString =
                    encrypt ? connectionString.Encrypt() : connectionString.Decrypt();
            }

            return dataSource;
        }
    }
}
