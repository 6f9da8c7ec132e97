/*
 * Immutable value holding an account's user name, email, password and a custom string, all set
 * once by the constructor; a default instance leaves all four null.
 */
namespace QuaveRen.Server.Storage
{
    public struct AccountInfo
    {
        public readonly string UserName;
        public readonly string Email;
        public readonly string Password;
        public readonly string Custom;

        public AccountInfo(string userName, string email, string password, string custom)
        {
            UserName = userName;
            Email = email;
            Password = password;
            Custom = custom;
        }
    }
}
