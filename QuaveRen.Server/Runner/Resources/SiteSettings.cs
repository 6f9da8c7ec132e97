/*
 * Holds string keys for site settings as compile-time constants.
 */
namespace QuaveRen.Server.Runner.Resources
{
    internal static class SiteSettings
    {
        #region Fields

        internal const string DisableEmptyReportsSchedulingKey = "DisableEmptyReportsScheduling";

        /// <summary>
        /// Despite the name, the value is the setting's key text, not a link.
        /// </summary>
        internal const string NotificationLinkUrl = "NotificationLinkUrl";

        #endregion
    }
}
