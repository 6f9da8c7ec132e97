/*
 * Contract for opening an IDbConnection from a connection string and an optional data provider
 * name, and for getting the SyntaxProvider that matches a provider.
 */
using System.Diagnostics.CodeAnalysis;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.Server.Servicing
{
    public interface IDbConnectionFactory
    {
        IDbConnection Create(
            string connectionString,
            [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToUpper", Justification = "should be resolved")]
            string dataProvider = null);

        SyntaxProvider CreateSyntaxProvider(string dataProvider);
    }
}
