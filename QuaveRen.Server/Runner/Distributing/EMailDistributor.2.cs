/*
 * Sends a task's resources by e-mail and then writes an audit entry. It can send a message with a
 * link to the first resource, a message with the cached resource streams attached, or both. The
 * constructor reads the SMTP and notification settings once; the link builder reads the
 * client-communication settings each time it runs. Execute expands tokens in the subject and body
 * against the first resource's metadata, then calls SendLink and SendAttachments. Both build a
 * MailMessage, pass it to SendMessage, which maps SMTP failures to ArsException, and return the
 * body they sent so Execute can audit it.
 */
namespace QuaveRen.Server.Runner.Distributing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Text;

    using QuaveRen.Server.Auditing;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Configuration;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Errors;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Runner.Executing;
    using QuaveRen.Server.Runner.Resources;
    using QuaveRen.Server.Servicing;

    using Path = System.IO.Path;

    /// <summary>
    /// Distributes resource to recipients via e-mail
    /// </summary>
    internal class EMailDistributor : IDistributor
    {
        /// <summary>
        /// Base against which CreateAbsoulteResourceLink makes the link relative; a link on another
        /// scheme or host keeps its absolute form.
        /// </summary>
        private const string RootUri = "email://root/";

        /// <summary>
        /// Per-task settings: recipients, subject and body templates, the attachment name template
        /// and the AsLink and AsAttachment switches.
        /// </summary>
        private readonly TaskEMailDistributiveMethod _method;

        private readonly ICache _cache;
        private readonly SmtpService _smtpService;
        /// <summary>
        /// Absolute notification link URL from configuration; stays null when the key is missing or
        /// is not an absolute URI, and building a link then throws.
        /// </summary>
        private readonly string _siteBaseUrl;
        private readonly IAuditingService _auditingService;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// A null configuration is reported as missing SMTP settings rather than as a null
        /// argument, and an ArgumentException from SmtpService is rethrown the same way, so these
        /// configuration faults all reach the caller as InvalidOperationException.
        /// </summary>
        public EMailDistributor(TaskEMailDistributiveMethod method, ICache cache, IConfiguration configuration, IAuditingService auditingService)
        {
            if (configuration == null)
            {
                throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided);
            }

            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            if (cache == null)
            {
                throw new ArgumentException("cache");
            }

            if (auditingService == null)
            {
                throw new ArgumentException("auditingService");
            }

            _method = method;

            _cache = cache;
            _auditingService = auditingService;
            _configuration = configuration;

            IDictionary<string, string> configurationSection = _configuration.Get(ConfigurationSection.Smtp);
            // An absent or empty SMTP section stops construction here, before the notification
            // section is read.
            if (configurationSection == null || configurationSection.Count == 0)
            {
                throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided);
            }

            IDictionary<string, string> notificationConfigurationSection = _configuration.Get(ConfigurationSection.Notification);
            string siteBaseUrl;
            Uri notificationLinkUri;
            // A missing key or a value that is not an absolute URI is not an error here; it only
            // matters once a link has to be sent.
            if (notificationConfigurationSection != null && notificationConfigurationSection.TryGetValue("NotificationLinkUrl", out siteBaseUrl) && Uri.TryCreate(siteBaseUrl, UriKind.Absolute, out notificationLinkUri))
            {
                _siteBaseUrl = notificationLinkUri.ToString().Trim();
            }

            // Only ArgumentException from SmtpService is translated; other exceptions leave the
            // constructor unchanged.
            try
            {
                _smtpService = new SmtpService(configurationSection);
            }
            catch (ArgumentException e)
            {
                throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided, e);
            }
        }

        /// <summary>
        /// Returns without sending or auditing when there are no recipients or no resources.
        /// </summary>
        public void Execute(IEnumerable<ResourceInfo> resources)
        {
            if (string.IsNullOrEmpty(_method.To))
            {
                return;
            }

            if (!resources.Any())
            {
                return;
            }

            // Only the first resource supplies token values and the link; the attachment path uses
            // every resource.
            ResourceInfo resource = resources.First();

            var tokenProcessor = new TokenProcessor(resource.Metadata);
            string subject = tokenProcessor.Process(_method.Subject);
            string messageBody = tokenProcessor.Process(_method.MessageBody);
            // Stays empty when neither switch is set or no attachment could be added, and that
            // empty body is still audited.
            string sentMessageBody = string.Empty;
            if (_method.AsLink)
            {
                sentMessageBody = SendLink(_method.To, subject, messageBody, CreateAbsoulteResourceLink(resource.Uri));
            }

            // With both switches on, two messages are sent, and the attachment message's body
            // replaces the link body for auditing.
            if (_method.AsAttachment)
            {
                sentMessageBody = SendAttachments(_method.To, subject, messageBody, resources);
            }

            AuditHelper.AuditEmailDistribution(resource, _method, sentMessageBody, _auditingService);
        }

        /// <summary>
        /// Joins NotificationLinkUrl, the TemporaryResourceUrl setting and the resource's relative
        /// URL. Example: a base ending in /app, a temporary URL of tmp and a relative URL of r/1
        /// become .../app/ and tmp/, then .../app/tmp/, then .../app/tmp/r/1, which is escaped and
        /// returned.
        /// </summary>
        private string CreateAbsoulteResourceLink(string relativeUrl)
        {
            if (string.IsNullOrEmpty(_siteBaseUrl))
            {
                throw new ArsException("NotificationUrlIsNotSet", SR.Error_EmptyNotificationLinkURL);
            }

            // The trailing slash keeps the last base segment when the temporary URL is resolved
            // against it; without the slash, that segment would be replaced.
            string baseUrl = AddTailIfNeeded(_siteBaseUrl ?? RootUri);

            string temporaryResourceUrl;

            IDictionary<string, string> configurationSection = _configuration.Get(ConfigurationSection.ClientCommunication);
            // Read on every call; a missing section or key fails the send with
            // InvalidOperationException.
            if (configurationSection == null || configurationSection.Count == 0 || !configurationSection.TryGetValue("TemporaryResourceUrl", out temporaryResourceUrl))
            {
                throw new InvalidOperationException(SR.Error_TemporaryResourceUrlNotProvided);
            }

            string temporaryResourceRelativeUrl = AddTailIfNeeded(temporaryResourceUrl);
            // An absolute TemporaryResourceUrl replaces the base entirely.
            Uri baseUri = new Uri(new Uri(baseUrl, UriKind.Absolute), new Uri(temporaryResourceRelativeUrl, UriKind.RelativeOrAbsolute));

            Uri relativeUri = new Uri(RootUri).MakeRelativeUri(new Uri(baseUri + relativeUrl));
            string url = Uri.EscapeUriString(relativeUri.OriginalString);
            return url;
        }

        /// <summary>
        /// The recipients string goes straight to MailAddressCollection.Add, which accepts a
        /// comma-separated list.
        /// </summary>
        private string SendLink(string addresses, string subject, string messageBody, string link)
        {
            if (string.IsNullOrEmpty(addresses))
            {
                throw new ArgumentException("address");
            }
            if (string.IsNullOrEmpty(link))
            {
                throw new ArgumentNullException("link");
            }

            MailMessage message = new MailMessage();
            message.To.Add(addresses);
            message.Subject = subject ?? SR.EMailDistributionSubject;
            // Only the built-in SR.DistributiveMailAsLink body is sent as HTML; a template body is
            // plain text with the link two lines below it.
            message.IsBodyHtml = messageBody == null;
            message.Body = messageBody != null
                ? messageBody + Environment.NewLine + Environment.NewLine + link 
                : string.Format(SR.DistributiveMailAsLink, link);

            SendMessage(message);
            return message.Body;
        }

        /// <summary>
        /// Attaches each resource whose cached stream is available and sends one message; when none
        /// could be attached, nothing is sent and an empty body is returned.
        /// </summary>
        private string SendAttachments(string addresses, string subject, string messageBody, IEnumerable<ResourceInfo> resources)
        {
            if (string.IsNullOrEmpty(addresses))
            {
                throw new ArgumentException("address");
            }

            MailMessage message = new MailMessage();
            message.To.Add(addresses);
            message.Subject = subject ?? SR.EMailDistributionSubject;
            message.IsBodyHtml = messageBody == null;
            message.Body = messageBody ?? SR.DistributiveMailAsAttachments;

            // Materialised once because the list is walked again for the warning below.
            IList<ResourceInfo > resourceInfos = resources as IList<ResourceInfo> ?? resources.ToList();

            foreach (ResourceInfo ri in resourceInfos)
            {
                ICacheValue data = _cache.Get(ri.CacheId);
                // Missing cache entries and null streams are skipped silently; only a message with
                // no attachments at all is reported.
                if (data == null)
                {
                    continue;
                }
                Stream stream = data.Value;
                if (stream == null)
                {
                    continue;
                }
                var tokenProcessor = new TokenProcessor(ri.Metadata);
                // Default name: with a ReportName entry, that name plus the resource file's
                // extension, e.g. Sales and r.pdf give Sales.pdf; otherwise the resource name
                // itself.
                string reportName = ri.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName) ? string.Format("{0}{1}", ri.Metadata[ResourceInfoMetadataKey.ReportName], Path.GetExtension(ri.Name)) : ri.Name;
                // A null template makes Process return null, so the default name is used.
                string customFileName = tokenProcessor.Process(_method.AttachmentTemplate);

                // A custom name gets the resource's extension when it has one, e.g. template Q1
                // with r.pdf gives Q1.pdf; restricted characters are then replaced by underscores.
                string resourceName = Utils.FileNameReplaceRestrictedSymbols(string.IsNullOrEmpty(customFileName) ? reportName : Path.HasExtension(ri.Name) ? customFileName + Path.GetExtension(ri.Name) : customFileName, 
                    "_");
                message.Attachments.Add(new Attachment(stream, resourceName, ri.MimeType));
            }

            if (message.Attachments.Count == 0)
            {
                // Lists each resource's MIME type, name and cache id, one per line, to trace why
                // nothing usable was found in the cache.
                string resourceMimeTypesAndNames = string.Join("\n", resourceInfos.Select(r =>
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("MimeType: ");
                    sb.Append(r.MimeType);
                    sb.Append(", Name: ");
                    sb.Append(r.Name);
                    sb.Append(", CacheId: ");
                    sb.Append(r.CacheId);
                    return sb.ToString();
                }).ToArray());
                DiagContext.Runner.TraceWarning("Missing attachments for email distribution. Resources: " + resourceMimeTypesAndNames);
                return string.Empty;
            }

            SendMessage(message);
            return message.Body;
        }

        /// <summary>
        /// A rejected recipient is only traced, so the caller still returns the body and audits the
        /// message as sent; this catch must come first because SmtpFailedRecipientException derives
        /// from SmtpException. Any other SMTP failure becomes ArsException without the inner
        /// exception, and non-SMTP exceptions pass through.
        /// </summary>
        private void SendMessage(MailMessage message)
        {
            try
            {
                _smtpService.Send(message);
                DiagContext.Runner.TraceInformation("The email was sent on " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString());
            }
            catch (SmtpFailedRecipientException e)
            {
                DiagContext.Runner.TraceWarning("Mail server rejected recipient address. Rejected address: " + e.FailedRecipient);
            }
            catch (SmtpException)
            {
                throw new ArsException("IncorrectSmtpSettings", SR.Error_SmtpSettingsAreIncorrect);
            }
        }

        /// <summary>
        /// Appends a slash unless one is present, e.g. tmp becomes tmp/ and tmp/ is unchanged.
        /// </summary>
        private static string AddTailIfNeeded(string url)
        {
            if (!url.EndsWith("/"))
            {
                return url + "/";
            }
            return url;
        }
    }
}
