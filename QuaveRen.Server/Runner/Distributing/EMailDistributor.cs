/*
 * Sends a task's resources by SMTP, as a link to the first resource, as attachments read from the
 * cache, or both. The constructor fails unless SMTP settings are present. The subject, body and
 * attachment names are expanded by TokenProcessor from resource metadata. Each run ends with an
 * audit entry holding the sent body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Distributing
{
	internal class EMailDistributor :IDistributor
	{
		private const string RootUri = "email://root/";

		private readonly TaskEMailDistributiveMethod _method;
		private readonly ICache _cache;
		private readonly SmtpService _smtpService;
		private readonly string _siteBaseUrl;
	    private readonly Auditing.IAuditingService _auditingService;
	    private IConfiguration _configuration;

		public EMailDistributor(TaskEMailDistributiveMethod method, ICache cache, IConfiguration configuration, Auditing.IAuditingService auditingService)
		{
				// A missing configuration is reported with the same error as missing SMTP
				// settings.
				if (configuration == null)
				{
					throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided);
				}
				if (method == null)
				{
					throw new ArgumentNullException(nameof(method));
				}
				if (cache == null)
				{
					throw new ArgumentException(nameof(cache));
				}
                if (auditingService == null)
                {
                    throw new ArgumentException(nameof(auditingService));
                }
                _method = method;
                _cache = cache;
			    _auditingService = auditingService;
			_configuration = configuration;

			// The SMTP section must exist and hold at least one entry, or construction fails.
			var smtpSettings = _configuration.Get(ConfigurationSection.SmtpServerSettings);
			if (smtpSettings == null || smtpSettings.Count == 0)
            {
                throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided);
            }

		    // NotificationLinkUrl is optional and kept only when it parses as an absolute URI.
		    // Otherwise _siteBaseUrl stays null and link mode later throws
		    // NotificationUrlIsNotSet.
		    var notificationSettings = _configuration.Get(ConfigurationSection.Notification);
		    if (notificationSettings != null &&
		        notificationSettings.TryGetValue("NotificationLinkUrl", out string notificationLinkUrl))
		    {
		        if (Uri.TryCreate(notificationLinkUrl, UriKind.Absolute, out Uri siteUrl))
		        {
		            _siteBaseUrl = siteUrl.ToString().Trim();
		        }
            }

			try
			{
				// An ArgumentException from SmtpService is rethrown as the missing-settings error,
				// with the original as inner exception.
				_smtpService = new SmtpService(smtpSettings);
			}
			catch (ArgumentException e)
			{
				throw new InvalidOperationException(SR.Error_SmtpSettingsNotProvided, e);
			}
		}

		public void Execute(IEnumerable<ResourceInfo> resources)
		{
			if (string.IsNullOrEmpty(_method.To))
			{
				// With no recipients, nothing is sent and nothing is audited.
				return;
			}

			if (!resources.Any())
			{
				return;
			}

			// The first resource's metadata fills the subject and body tokens, and its Uri is the
			// one linked.
			var first = resources.First();
			var tokenProcessor = new TokenProcessor(first.Metadata);
			string subject = tokenProcessor.Process(_method.Subject);
			string messageBody = tokenProcessor.Process(_method.MessageBody);
			string body = string.Empty;
			// When both AsLink and AsAttachment are set, two messages are sent and the audit
			// records the attachment message's body. When neither is set, nothing is sent and an
			// empty body is audited.
			if (_method.AsLink)
			{
				body = SendLink(_method.To, subject, messageBody, CreateAbsoulteResourceLink(first.Uri));
			}
			if (_method.AsAttachment)
			{
				body = SendAttachments(_method.To, subject, messageBody, resources);
			}

			AuditHelper.AuditEmailDistribution(first, _method, body, _auditingService);
		}

		/// <summary>
		/// Builds the resource link from the notification base URL, the TemporaryResourceUrl
		/// setting and the resource's relative URL. For example, a base with path /app, setting
		/// "res" and resource "r1" give a URL ending in /app/res/r1.
		/// </summary>
		private string CreateAbsoulteResourceLink(string relativeUrl)
		{
            if (string.IsNullOrEmpty(_siteBaseUrl))
            {
                throw new ArsException("NotificationUrlIsNotSet", SR.Error_EmptyNotificationLinkURL);
            }
			
            // Both parts get a trailing slash because resolving a relative URI against a base
            // without one replaces the base's last segment instead of appending to it.
            var baseUrl = AddTailIfNeeded(_siteBaseUrl ?? RootUri);

			var distributionLinksConfigSettings = _configuration.Get(ConfigurationSection.DistributionLinks);
            if (distributionLinksConfigSettings == null || distributionLinksConfigSettings.Count == 0 || !distributionLinksConfigSettings.TryGetValue("TemporaryResourceUrl", out string temporaryResourceUrl))
            {
                throw new InvalidOperationException(SR.Error_TemporaryResourceUrlNotProvided);
            }

            var tempResUrl = AddTailIfNeeded(temporaryResourceUrl);

			var fullUrl = new Uri(new Uri(baseUrl, UriKind.Absolute), new Uri(tempResUrl, UriKind.RelativeOrAbsolute));

			var linkedUrl = new Uri(fullUrl + relativeUrl);

			// MakeRelativeUri returns the target unchanged when its scheme differs from email, so
			// this normally yields the absolute link, escaped.
			return Uri.EscapeUriString(new Uri(RootUri).MakeRelativeUri(linkedUrl).OriginalString);
		}

		private string SendLink(string addresses, string subject, string messageBody, string link)
		{
			if (string.IsNullOrEmpty(addresses))
			{
				throw new ArgumentException("address");
			}
			if (string.IsNullOrEmpty(link))
			{
				throw new ArgumentNullException(nameof(link));
			}

			var message = new MailMessage();
			// MailAddressCollection.Add accepts a comma-separated list, so _method.To may name
			// several recipients.
			message.To.Add(addresses);

			message.Subject = subject ?? SR.EMailDistributionSubject;
			// With no custom body, the built-in template is used and sent as HTML; a custom body
			// is sent as plain text with the link appended after a blank line.
			message.IsBodyHtml = messageBody == null;
			message.Body = messageBody != null
								? messageBody + Environment.NewLine + Environment.NewLine + link
								: string.Format(SR.DistributiveMailAsLink, link);
            SendMessage(message);

		    return message.Body;
		}

		private string SendAttachments(string addresses, string subject, string messageBody, IEnumerable<ResourceInfo> resources)
		{
			if (string.IsNullOrEmpty(addresses))
			{
				throw new ArgumentException("address");
			}

			var message = new MailMessage();
			message.To.Add(addresses);

			message.Subject = subject ?? SR.EMailDistributionSubject;
			message.IsBodyHtml = messageBody == null;
			message.Body = messageBody ?? SR.DistributiveMailAsAttachments;

			// The resources are materialized once, because they are enumerated again for the
			// warning below.
			var attachments = resources as IList<ResourceInfo> ?? resources.ToList();
            foreach (var resource in attachments)
			{
				// Resources missing from the cache, or cached without a stream, are skipped rather
				// than failing the message.
				var value = _cache.Get(resource.CacheId);
				if (value == null)
				{
                    continue;
				}

			    var stream = value.Value;
			    if (stream == null)
			    {
			        continue;
			    }

			    var tokenProcessor = new TokenProcessor(resource.Metadata);
                // By default the name is the report name plus the resource's extension, so
                // ReportName "Sales" with Name "x.pdf" gives "Sales.pdf"; without a report name
                // the resource name is used.
                var defaultResourceName = resource.Metadata.ContainsKey(ResourceInfoMetadataKey.ReportName)
                    ? string.Format("{0}{1}", resource.Metadata[ResourceInfoMetadataKey.ReportName], System.IO.Path.GetExtension(resource.Name))
                    : resource.Name;			    
			    var attachmentName = tokenProcessor.Process(_method.AttachmentTemplate);
                // A non-empty AttachmentTemplate result takes precedence and gets the resource's
                // extension when it has one. Restricted file-name symbols are replaced with "_" in
                // either case.
                var resourceName = Utils.FileNameReplaceRestrictedSymbols(string.IsNullOrEmpty(attachmentName) ? defaultResourceName : System.IO.Path.HasExtension(resource.Name) ? $"{attachmentName}{System.IO.Path.GetExtension(resource.Name)}" : attachmentName, "_");

			    message.Attachments.Add(new Attachment(stream, resourceName, resource.MimeType));
			}

			// If no attachment could be added, no mail is sent; a warning lists each resource's
			// MIME type, name and cache id, and an empty body is returned for the audit.
			if (message.Attachments.Count == 0)
			{
                var resourcesStr = string.Join("\n", attachments.Select(r =>
			        {
                        var sb = new StringBuilder();
                        sb.Append("MimeType: ");
                        sb.Append(r.MimeType);
                        sb.Append(", Name: ");
                        sb.Append(r.Name);
                        sb.Append(", CacheId: ");
                        sb.Append(r.CacheId);
                        return sb.ToString();
		            }).ToArray());
                QuaveRen.Server.Diagnostics.DiagContext.Runner.TraceWarning("Missing attachments for email distribution. Resources: " + resourcesStr);
			    return string.Empty;
			}

            SendMessage(message);

            return message.Body;
		}

		/// <summary>
		/// A recipient the server rejects is only logged, so distribution continues; any other SMTP
		/// failure becomes an IncorrectSmtpSettings error. The recipient catch must come first
		/// because SmtpFailedRecipientException derives from SmtpException.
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
        /// Appends "/" only when missing, so "a" becomes "a/" and "a/" stays as is.
        /// </summary>
        private static string AddTailIfNeeded(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
