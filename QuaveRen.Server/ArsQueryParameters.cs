/*
 * Holds the query-string parameter names for the audit source and the domain.
 */
namespace QuaveRen.Server
{
    public static class ArsQueryParameters
    {
        public const string Source = "AuditSource";
        public const string Domain = "domain";
    }
}
