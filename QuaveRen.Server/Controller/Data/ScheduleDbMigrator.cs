/*
 * Upgrades an existing schedule database to version 8 when the database is opened: after
 * EnsureCreated for ScheduleData, a version row below 8 triggers adding a nullable ParentId column
 * to Policy and replacing the version row with 8. Without a version row nothing changes.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Configuration;
using System.Linq;
using System.Text;

namespace QuaveRen.Server.Controller.Data
{
    public class ScheduleDbMigrator : IDatabaseInitializer<ScheduleDataContext>
    {
        private const int BaseDbVersion = 8;

        public void InitializeDatabase(ScheduleDataContext context)
        {
            DatabaseScripts.EnsureCreated(context, "ScheduleData");
            var existingDbVersion = context.DBVersions.SingleOrDefault();

            if (existingDbVersion != null && existingDbVersion.Version < BaseDbVersion)
            {
                // ExecuteSqlCommand runs the ALTER immediately, outside the later SaveChanges.
                context.Database.ExecuteSqlCommand(BuildAddColumnCommandText("Policy", "ParentId", "VARCHAR(256)", true));
                context.DBVersions.Remove(existingDbVersion);
                context.DBVersions.Add(new DBVersion
                {
                    Version = BaseDbVersion
                });
                context.SaveChanges();
            }
        }

        private static string BuildAddColumnCommandText(string table, string column, string type, bool isNullable)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ALTER TABLE ");
            sb.Append(table);
            sb.Append(" ADD ");
            sb.Append(column);
            sb.Append(" ");
            sb.Append(type);
            sb.Append(" ");
            // For the call above the text is ALTER TABLE Policy ADD ParentId VARCHAR(256) NULL;
            sb.Append(isNullable ? "NULL;" : "NOT NULL;");

            return sb.ToString();
        }
    }
}
