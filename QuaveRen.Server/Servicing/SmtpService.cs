/*
 * Sends mail through a configured SMTP server. The constructor reads a flat settings dictionary,
 * keyed by the names in Settings, and throws for a missing host, port or sender. Send then opens a
 * new SmtpClient for each message, fills in the sender, optional credentials and the SSL flag, and
 * sends synchronously.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace QuaveRen.Server.Servicing
{
    /// <summary>
    /// The SMTP service for sending messages from the host.
    /// </summary>
    public sealed class SmtpService
    {
        #region Settings

        /// <summary>
        /// These are the keys looked up in the settings dictionary; whether the lookup ignores case
        /// depends on the comparer of the dictionary passed in.
        /// </summary>
        public static class Settings
        {
            public static readonly string From = "From";
            public static readonly string Host = "Network.Host";
            public static readonly string Port = "Network.Port";
            public static readonly string Username = "Network.Username";
            public static readonly string Password = "Network.Password";
            public static readonly string UseSsl = "Network.Ssl";
        }

        #endregion

        public const int DefaultPort = 25;
        
        private readonly MailAddress _fromAddress;
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly bool _useSsl;

        public SmtpService(IDictionary<string, string> settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            string value;

            if (settings.TryGetValue(Settings.Host, out value) && !string.IsNullOrEmpty(value))
            {
                _host = value;
            }
            else
            {
                throw new ArgumentException("SMTP host is not specified.");
            }

            // A missing or empty port leaves _port at 0, which fails the check below. A
            // non-numeric value makes int.Parse throw FormatException, and zero or a negative
            // number fails the check.
            if (settings.TryGetValue(Settings.Port, out value) && !string.IsNullOrEmpty(value))
            {
                _port = int.Parse(value);
            }

            if(_port <= 0)
            {
                throw new ArgumentException("SMTP port is not specified.");
            }

            if (settings.TryGetValue(Settings.From, out value))
            {
                // Accepts the form "Display Name <mailbox>": the name group takes the text before
                // an optional space and '<', and the email group takes what is inside the
                // brackets. A value without brackets is parsed whole by MailAddress, which throws
                // FormatException if it is not an address.
                var regex = new Regex("(?<name>.*?) ?\\<(?<email>[^\\>]+)\\>", RegexOptions.Singleline);

                var match = regex.Match(value);
                if (match.Success && match.Groups["name"] != null && match.Groups["email"] != null)
                {
                    var name = match.Groups["name"].Value;
                    var email = match.Groups["email"].Value;
                    _fromAddress = new MailAddress(email, name);
                }
                else
                {
                    _fromAddress = new MailAddress(value);
                }
            }

            // The From key is required; a present but unparsable value has already thrown above.
            if (_fromAddress == null)
            {
                throw new ArgumentException("Sender E-Mail is not specified.");
            }

            if (settings.TryGetValue(Settings.Username, out value))
            {
                _username = value;
            }

            if (settings.TryGetValue(Settings.Password, out value))
            {
                _password = value;
            }

            if (settings.TryGetValue(Settings.UseSsl, out value))
            {
                // Convert.ToBoolean accepts "true" or "false" in any case, with surrounding white
                // space, and throws FormatException for anything else. A missing key leaves SSL
                // off.
                _useSsl = System.Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="message"><see cref="MailMessage"/> instance.</param>
        public void Send(MailMessage message)
        {
            using (var client = new SmtpClient(_host, _port))
            {
                // A sender already set on the message takes precedence over the configured one.
                if (message.From == null)
                {
                    message.From = _fromAddress;
                }

                // Credentials are attached only when a user name is set. A null password is sent
                // as an empty string, and the domain is always empty.
                if (!string.IsNullOrEmpty(_username))
                {
                    client.Credentials = new NetworkCredential(_username, _password ?? string.Empty, string.Empty);
                }

                client.EnableSsl = _useSsl;
                
                client.Send(message);
            }
        }
    }
}
