/*
 * Contract for turning a string into a cipher string and back.
 */
namespace QuaveRen.Server.Security
{
    public interface IEncryptionService
    {
        string Encrypt(string plainText);

        string Decrypt(string cipher);
    }
}
