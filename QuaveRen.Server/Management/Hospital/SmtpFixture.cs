/*
 * Sends a sample email to the given address using the SMTP settings from the application
 * configuration, and reports whether sending succeeded. An empty address, or one that MailAddress
 * cannot parse, is reported and ends the test before anything is sent.
 */
using System;
using System.Net.Mail;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Hospital
{
	sealed class SmtpFixture
	{
		[DiagnosticTest(Category = Categories.Service | Categories.RequireParameters, AreParametersRequired = true)]
		public void DoTest(string currentUserEmail)
		{
			if (string.IsNullOrEmpty(currentUserEmail))
			{
				DiagAssert.Information(DiagMessage.Create("SMTPRecipientNotSpecified"), DiagMessage.Create("SMTPRecipientNotSpecifiedInfo"), "e17001");
				return;
			}

			MailAddress recipient;
			try
			{
				// MailAddress throws on a malformed address, and the catch below turns that into a
				// warning.
				recipient = new MailAddress(currentUserEmail);
			}
			catch (Exception)
			{
				DiagAssert.Warning(DiagMessage.Create("SMTPRecipientBadFormat", currentUserEmail), DiagMessage.Create("SMTPRecipientBadFormatInfo"), "e17001");
				return;
			}

			using (DiagAssert.Record(DiagMessage.Create("SMTPValid", currentUserEmail), DiagMessage.Create("SMTPInfo")))
			{
				DiagAssert.RecordThat(() =>
				{
					var mailMessage = new MailMessage();
					mailMessage.To.Add(recipient);
					mailMessage.Subject = SR.Diag_SmtpSampleSubject;
					mailMessage.Body = SR.Diag_SmtpSampleMessageBody;

					// Settings are read when the test runs, so the mail goes through the SMTP
					// section configured at that moment.
					var configuration = ServiceFactory.Instance.Get<IConfiguration>();
					var configurationSmtp = configuration.Get(ConfigurationSection.Smtp);

					var service = new SmtpService(configurationSmtp);
					service.Send(mailMessage);
				}, DiagMessage.Create("SMTPNotValid", currentUserEmail), DiagMessage.Create("SMTPNotValidInfo"), "e17001");
			}
		}
	}
}
