/*
 * Supplies composite-format templates for request and resource URLs; argument {3} is the base
 * before the query.
 */
namespace QuaveRen.Server.ReportServices.Servicing
{
    static class ResourceUrlBuilder
    {
        public static string CreateRequestTemplate()
        {
            return "?RequestId={0}";
        }

        public static string CreateUrlTemplate()
        {
            return "{3}?Accession={0}&Salt={2}&Name={1}";
        }
    }
}
