using System.Linq;
using System.Threading.Tasks;
using System.Security.Principal;
using QuaveRen.Server;


namespace QuaveRen.Server.Implementation
{
   /// <summary>
   /// Background task types definition. 
   /// </summary>
   public enum TaskType
   {
      /// <summary>
      /// Generate SemanticModel task, Only for UI.
      /// </summary>
      GenerateModel = 0,

      /// <summary>
      /// Populate report parameters task.
      /// </summary>
      PopulateParameters,

      /// <summary>
      /// Render Report task.
      /// </summary>
      RenderReport,

      /// <summary>
      /// Layout report task.
      /// </summary>
      LayoutDocument,

      /// <summary>
      /// Export report task.
      /// </summary>
      ExportDocument,

      /// <summary>
      /// Task for cleaning up the old auditing information from the database.
      /// </summary>
      AuditDatabaseCleanup
   }
}
