/*
 * Validates an uploaded assembly by copying the stream into a byte array and running it through
 * the code-based reports verifier. It returns the verifier's own result and disposes the verifier
 * afterwards.
 */
using System.IO;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Validation.Describe;

namespace QuaveRen.Server.Validation.Validators
{
    internal sealed class AssemblyValidator : IResourceValidator
    {
        public ValidationResult Validate(Stream stream)
        {
            using (var codeBasedReportsVerifier = new CodebasedReportsVerifier())
            {
                var rawAssembly = stream.ToByteArray();
                var res = codeBasedReportsVerifier.ValidateAssembly(rawAssembly);
                return res.ValidationResult;
            }
        }
    }
}
