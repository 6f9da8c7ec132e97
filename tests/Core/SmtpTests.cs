/*
 * Sends feedback mail and plain messages through the SMTP settings of a configuration to a local
 * SMTP sink, and checks how missing or broken settings are reported. Configure fills the SMTP
 * section with host, port and sender, and SmtpSink captures the recipients and raw message data
 * for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using Xunit;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// Feedback mail through the SMTP settings of the configuration, to a sink on 127.0.0.1.
    /// </summary>
    public class SmtpTests
    {
        /// <summary>
        /// The default sender is a display name with an address, and the tests look for the bare
        /// address in the raw message.
        /// </summary>
        private static MemoryConfiguration Configure(int port, string from = "Report Server <reports@example.test>")
        {
            var configuration = new MemoryConfiguration();
            configuration.Set(ConfigurationSection.Smtp, new Dictionary<string, string>
            {
                { SmtpService.Settings.Host, "127.0.0.1" },
                { SmtpService.Settings.Port, port.ToString() },
                { SmtpService.Settings.From, from }
            });
            return configuration;
        }

        [Fact]
        public void EmailSenderDeliversFeedbackWithAttachments()
        {
            using (var sink = new SmtpSink())
            {
                var attachment = new BugzScout.BugzScout.Attachment { Name = "log.txt", Content = Encoding.UTF8.GetBytes("trace") };
                // One recipient is not a valid address. The sink's recipient list shows it is left
                // out while the valid one still gets the mail and the call returns true.
                var sent = EmailSender.SendFeedback(Configure(sink.Port), "The export hangs.",
                    new[] { "not an address", "admin@example.test" }, new[] { attachment });

                Assert.True(sent);
                // WaitForMessage limits the wait for delivery to 20 seconds.
                var message = sink.WaitForMessage(TimeSpan.FromSeconds(20));
                Assert.NotNull(message);
                Assert.Equal(new[] { "admin@example.test" }, sink.Recipients);
                Assert.Contains("reports@example.test", message);
                Assert.Contains("User Comment from QuaveRen Server", message);
                Assert.Contains("log.txt", message);
            }
        }

        [Fact]
        public void MissingOrBrokenSettingsAreReportedNotThrown()
        {
            // An empty configuration has no SMTP section, and SendFeedback reports this as false
            // rather than throwing.
            Assert.False(EmailSender.SendFeedback(new MemoryConfiguration(), "text", new[] { "a@example.test" }));

            var noPort = new MemoryConfiguration();
            noPort.Set(ConfigurationSection.Smtp, new Dictionary<string, string> { { SmtpService.Settings.Host, "127.0.0.1" }, { SmtpService.Settings.From, "a@example.test" } });
            // A host and sender without a port are also reported as false.
            Assert.False(EmailSender.SendFeedback(noPort, "text", new[] { "a@example.test" }));

            // The SmtpService constructor itself throws: ArgumentException when there is no host,
            // and FormatException when the port is not a number.
            Assert.Throws<ArgumentException>(() => new SmtpService(new Dictionary<string, string> { { SmtpService.Settings.Port, "25" } }));
            Assert.Throws<FormatException>(() => new SmtpService(new Dictionary<string, string> { { SmtpService.Settings.Host, "h" }, { SmtpService.Settings.Port, "x" } }));

            // Nobody listens on the port: the send fails and is reported as false.
            Assert.False(EmailSender.SendFeedback(Configure(CoreTestHelpers.FreePort()), "text", new[] { "a@example.test" }));
        }

        [Fact]
        public void SmtpServiceKeepsTheSenderOfTheMessage()
        {
            using (var sink = new SmtpSink())
            {
                var service = new SmtpService(Configure(sink.Port).Get(ConfigurationSection.ApplicationCredentials));
                var message = new MailMessage { From = new MailAddress("own@example.test"), Subject = "s", Body = "b" };
                message.To.Add("x@example.test");
                // The message already has its own From address, and the raw data shows that
                // address kept and the configured sender absent.
                service.Send(message);

                var data = sink.WaitForMessage(TimeSpan.FromSeconds(20));
                Assert.Contains("own@example.test", data);
                Assert.DoesNotContain("reports@example.test", data);
            }
        }
    }
}
