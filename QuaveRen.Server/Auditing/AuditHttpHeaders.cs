namespace QuaveRen.Server.Auditing
{
   /// <summary>
   /// Contains http headers that are being logged by the Audit.
   /// </summary>
   public static class AuditHttpHeaders
   {
      /// <summary>
      /// Audit source that is used for http-request auditing.
      /// </summary>
      public const string Source = "AuditSource";

      /// <summary>
      /// The name of client IP header.
      /// </summary>
      public const string ClientIp = "X-ARS-Audit-ClientIp";

      /// <summary>
      /// The name of server IP header.
      /// </summary>
      public const string ServerIp = "X-ARS-Audit-ServerIp";
   }
}
