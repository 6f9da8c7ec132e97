/*
 * Runs password recovery by mail. A random reset key is stored in the user's data through the
 * membership provider under PasswordKey, and a message with a recovery link carrying that key is
 * sent. The public SendMail checks its input, finds the user, generates a key that no stored key
 * matches, builds the links and passes them to the private SendMail. That method configures SMTP,
 * composes the HTML body and sends it. Mail and configuration failures surface as the
 * SmtpException built by WrapException, while a missing user or a malformed address yields false.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Security;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Management.Controls;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Management
{
    internal static class PasswordRecovery
    {
        internal const string PasswordResetKey = "PasswordKey";

        #region Public methods

        /// <summary>
        /// Sends an email to a user.
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="email">Email</param>
        /// <param name="rootUrl">The site root URL for href in mail.</param>
        public static bool SendMail(string username, string email, string rootUrl)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email))
            {
                return false;
            }
            var users = Membership.FindUsersByEmail(email).Cast<MembershipUser>();
            // The user must match both the email and the exact, case-sensitive user name.
            var user = users.FirstOrDefault(x => x.UserName == username);
            if (user == null)
            {
                return false;
            }
            var membershipProvider = Membership.Provider as IExtensibleMembershipProvider;
            if (membershipProvider == null)
            {
                DiagContext.Global.TraceError("The membership provider does not support password recovering.");
                return false;
            }
            string key;
            // A key is regenerated until none of the stored reset keys equals it, so no two users
            // hold the same key.
            do
            {
                key = GenerateKey();
            } while (membershipProvider.FindUserDataByKey(PasswordResetKey)
                        .Select(userData => userData.Value.GetString()).Any(x => x == key));
            // The key is stored before the mail is sent, so it stays in place if sending later
            // fails.
            membershipProvider.UpdateUserData(username, PasswordResetKey, key.GetBytes());

            if (!string.IsNullOrEmpty(SiteSettings.NotificationLinkUrl))
            {
                rootUrl = SiteSettings.NotificationLinkUrl;
            }
            rootUrl = rootUrl.EndsWith("/") ? rootUrl : rootUrl + "/";
            var uri = new Uri(new Uri(rootUrl, UriKind.Absolute), new Uri(FormsAuthentication.LoginUrl, UriKind.RelativeOrAbsolute));
            var redirectUri = new Uri(new Uri(rootUrl, UriKind.Absolute), new Uri(Settings.PasswordRecoveryPage, UriKind.RelativeOrAbsolute));

            // Base64 keys can contain '+', '/' and '=', so the key is escaped and becomes the
            // entire query string, with no parameter name.
            var uriBuilder = new UriBuilder(redirectUri)
            {
                Query = Uri.EscapeDataString(key)
            };

            return SendMail(user, uriBuilder.Uri.ToString(), uri.ToString());
        }

        #endregion

        #region Private methods

        /// <summary> Generates key for the email letter. </summary>
        /// <returns>Returns generated key as a string.</returns>
        private static string GenerateKey()
        {
            // Twenty random bytes encode to a 28-character Base64 string that ends in one '='.
            var bytes = new byte[20];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        private static bool SendMail(MembershipUser user, string recoveryUrl, string url)
        {
            MailMessage message;
            SmtpService smtp;

            // Only the four setup exceptions listed here are wrapped as a configuration error; any
            // other exception propagates unchanged.
            try
            {
                var config = ServiceFactory.Instance.Get<Configuration.IConfiguration>();
                smtp = new SmtpService(config.Get(Configuration.ConfigurationSection.SmtpServer));
                message = new MailMessage { Subject = SR.PasswordRecovery_MailSubject };
            }
            catch (ArgumentException e)
            {
                throw WrapException(e);
            }
            catch (InvalidOperationException e)
            {
                throw WrapException(e);
            }
            catch (SmtpException e)
            {
                throw WrapException(e);
            }
            catch (FormatException e)
            {
                throw WrapException(e);
            }

            if (user == null)
            {
                return false;
            }
            var email = user.Email;
            var username = user.UserName;
            if (String.IsNullOrEmpty(email))
            {
               throw new ArgumentNullException("email");
            }
            if (String.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }
            if (String.IsNullOrEmpty(recoveryUrl))
            {
                throw new ArgumentNullException("recoveryUrl");
            }
            // An address that the MailAddress constructor rejects as malformed yields false
            // instead of an exception.
            try
            {
                message.To.Add(new MailAddress(email, username));
            }
            catch (FormatException)
            {
                return false;
            }
            message.IsBodyHtml = true;
            // The resource format receives the user name, the recovery link and the login link as
            // arguments 0, 1 and 2.
            message.Body = String.Format(SR.PasswordRecoveryMail, username, recoveryUrl, url);
            try
            {
                smtp.Send(message);
            }
            catch (Exception e)
            {
                throw WrapException(e);
            }
            return true;
        }

        private static Exception WrapException(Exception ex)
        {
            return new SmtpException(SR.PasswordRecovery_ConfigurationError, ex)
                .AddLocalizedMessage("PasswordRecovery_ConfigurationError");
        }
        #endregion
    }
}
