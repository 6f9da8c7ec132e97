using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// Provides methods to establish a db connection for data resolution
    /// </summary>
    public interface IDbConnectionFactory
    {
        /// <summary>
        /// Creates a database connection
        /// </summary>
        IDbConnection Create(string connectionString, string dataProvider = null);
        /// <summary>
        /// Creates a syntax provider
        /// </summary>
        SyntaxProvider CreateSyntaxProvider(string dataProvider);
    }
}
