/*
 * Holds help-code strings; the SMTP error code is kept here.
 */
namespace QuaveRen.Server.Remoting.Diagnostics
{
    public class HelpCodes
    {
        #region Smtp error codes
        public const string SmtpError = "e17001";
        #endregion
    }
}
