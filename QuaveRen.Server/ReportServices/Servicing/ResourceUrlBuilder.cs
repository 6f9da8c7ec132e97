/*
 * Returns composite format strings for request-status and resource URLs.
 */
namespace QuaveRen.Server.ReportServices.Servicing {
  internal static class ResourceUrlBuilder {
    public static string CreateRequestTemplate () {
      return "?RequestId={0}";
    }

    public static string CreateUrlTemplate () {
      // Argument 3 comes before the query string.
      return "{3}?Accession={0}&Salt={2}&Name={1}";
    }
  }
}
