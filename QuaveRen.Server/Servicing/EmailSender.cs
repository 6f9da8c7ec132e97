/*
 * Sends user feedback as an e-mail through SmtpService, configured from the ApplicationCredentials
 * configuration section. Both shorter entry points end in the four-argument SendFeedback. That
 * overload checks the settings, builds a message with a fixed subject and a greeting around the
 * text, adds attachments and recipients, and sends it. Missing settings and SMTP failures are
 * traced through DiagContext.Global and reported as false. A null configuration throws
 * ArgumentNullException.
 */
namespace QuaveRen.Server.Servicing
{
    using QuaveRen.Server.Configuration;
    using QuaveRen.Server.Diagnostics;

    using BugzScout;

    using System.Net.Mail;

    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// SMTP mail sender for sending bug reports
    /// </summary>
    public static class EmailSender
    {
        public static bool SendFeedback(IConfiguration configuration, string text, IEnumerable<string> recipients)
        {
            return SendFeedback(configuration, text, recipients, null);
        }

        /// <summary>
        /// Sends the feedback to the administrators' mailbox: the sender address of the SMTP
        /// settings. Returns false when it is not set or sending fails.
        /// </summary>
        public static bool SendFeedbackToAdministrators(IConfiguration configuration, string text)
        {
            if (configuration == null)
            {
                throw new System.ArgumentNullException("configuration");
            }

            string administrators = null;
            var settings = configuration.Get(ConfigurationSection.ApplicationCredentials);
            // The sender address also serves as the administrators' mailbox, so this mail goes
            // from and to the same configured address.
            if (settings == null || !settings.TryGetValue(SmtpService.Settings.From, out administrators) || string.IsNullOrEmpty(administrators))
            {
                DiagContext.Global.TraceError("The SMTP settings have no sender address to send feedback to.");
                return false;
            }

            return SendFeedback(configuration, text, new[] { administrators });
        }

        public static bool SendFeedback(
            IConfiguration configuration,
            string text, 
            IEnumerable<string> recipients, 
            IEnumerable<BugzScout.Attachment> attachments)
        {
            if (configuration == null)
            {
                throw new System.ArgumentNullException("configuration");
            }

            IDictionary<string, string> settings = configuration.Get(ConfigurationSection.ApplicationCredentials);
            if (settings == null || settings.Count == 0)
            {
                DiagContext.Global.TraceError("The SMTP settings are not properly configured.");
                return false;
            }

            SmtpService smtpService;
            try
            {
                // The constructor throws for, among other things, a missing host, a missing or
                // non-numeric port, or a missing sender. Each of these becomes false here.
                smtpService = new SmtpService(settings);
            }
            catch (System.Exception)
            {
                DiagContext.Global.TraceError("The SMTP settings is not valid.");
                return false;
            }
            
            MailMessage message = new MailMessage()
            {
                Subject = "User Comment from QuaveRen Server",
                Body = string.Format(
                     " Hello,{0}{0}"
                     + "The following comment/bug has been submitted by one of the users of your deployment of QuaveRen Server." + "{0}{0}"
                     + "Please follow up with your end user to help resolve any issues."
                     + " In case you need help, please do not hesitate to contact QuaveRen support team." + "{0}{0}{1}",
                     System.Environment.NewLine,
                     text),
            };

            // Add attachments if have any.
            if (attachments != null)
            {
                attachments.ForEach(attachment =>
                {
                    // System.Net.Mail.Attachment class dispoes 
                    // the stream when a mail message was disposed.
                    message.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment.Content), attachment.Name));
                });
            }

            recipients.ForEach(email =>
            {
                try
                {
                    // Addresses that MailAddress cannot parse are dropped silently, so one
                    // malformed entry does not stop the mail to the remaining recipients.
                    message.To.Add(new MailAddress(email));
                }
                catch (System.FormatException)
                {
                }
            }); 

            // The order of the catches matters. SmtpFailedRecipientException derives from
            // SmtpException, so listing it first lets a rejected address be logged as a warning
            // instead of a generic error.
            try
            {
                smtpService.Send(message);
            }
            catch (SmtpFailedRecipientException ex)
            {
                DiagContext.Global.TraceWarning("Mail server rejected recipient address. Rejected address: {0}", ex.FailedRecipient);
                return false;
            }
            catch (SmtpException ex)
            {
                DiagContext.Global.TraceError("Error sending mail. {0}", ex.ToString());
                return false;
            }

            // True means the server accepted the message, not that every given recipient was
            // valid, because unparsable addresses were dropped above.
            return true;
        }
    }
}
