using Newtonsoft.Json;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// A user name and roles, encoded into an encrypted text that only this server can read back.
    /// </summary>
    public class AuthTicket
    {
        public string UserName { get; set; }

        public string[] Roles { get; set; }

        public static string Encode(AuthTicket ticket)
        {
            return JsonConvert.SerializeObject(ticket).Encrypt();
        }

        /// <summary>
        /// Throws when the text is not an encoded ticket.
        /// </summary>
        public static AuthTicket Decode(string text)
        {
            return JsonConvert.DeserializeObject<AuthTicket>(text.Decrypt());
        }
    }
}
