using System.Data.Entity;
using System.IO;
using System.Linq;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Creates the schema of a new database (one without a DBVersion table) from its script,
    /// which also writes the version row the initializers and migrators read.
    /// </summary>
    internal static class DatabaseScripts
    {
        public static void EnsureCreated(DbContext context, string scriptName)
        {
            var exists = context.Database
                .SqlQuery<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'DBVersion'")
                .Single() > 0;
            if (exists)
                return;

            string script;
            using (var stream = typeof(DatabaseScripts).Assembly.GetManifestResourceStream("QuaveRen.Server.Controller.Data.Scripts." + scriptName + ".sql"))
            using (var reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }
            context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, script);
        }
    }
}
