/*
 * Contract for an audit sink that takes one AuditRecord per Log call.
 */
namespace QuaveRen.Server.Auditing
{
    public interface IAuditingService
    {
        void Log(AuditRecord auditRecord);
    }
}
