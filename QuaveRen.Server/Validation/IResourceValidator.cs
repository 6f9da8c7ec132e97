using QuaveRen.Server.Errors;
using System.IO;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Provides functionality to validate resource.
    /// </summary>
    public interface IResourceValidator
    {
        /// <summary>
        /// Validates resource on given stream.
        /// </summary>
        /// <param name="stream">stream</param>
        /// <returns><see cref="ValidationResult"/></returns>
        ValidationResult Validate(Stream stream);
    }
}
