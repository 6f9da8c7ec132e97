/*
 * Names eight configuration sections as byte values 0 through 7, serialized by their EnumMember
 * names, and then aliases that reuse those values. Because an alias and its target share one
 * number, anything keyed by section sees Delivery, SmtpServer and ApplicationCredentials as Smtp,
 * and Api or SiteSettings as Site.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Configuration
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum ConfigurationSection : byte
    {
        [EnumMember] Smtp,
        [EnumMember] Agent,
        [EnumMember] SecurityProvider,
        [EnumMember] Site,
        [EnumMember] Auditing,
        [EnumMember] ScheduleSecurity,
        [EnumMember] Web,
        [EnumMember] TemporaryResourceUrl,

        // Other names the callers give the same sections.
        ApplicationCredentials = Smtp,
        Audit = Auditing,
        Schedule = ScheduleSecurity,
        SmtpServerSettings = Smtp,
        Delivery = Smtp,
        Notification = Site,
        Api = Site,
        DistributionLinks = TemporaryResourceUrl,
        SiteSettings = Site,
        SmtpServer = Smtp
    }
}
