/*
 * Validates a whole code-based report assembly by reading the stream fully into bytes and
 * returning the verifier's assembly-level result.
 */
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Validation.Resources;


namespace QuaveRen.Server.Validation.Validators
{
    using System.IO;

    internal sealed class AssemblyValidator : IResourceValidator
    {
        public ValidationResult Validate(Stream stream)
        {
            using (var cRV = new CodebasedReportsVerifier())
            { 
                var reportAssembly = stream.ToByteArray();
                var assemblyInfo = cRV.ValidateAssembly(reportAssembly);
                // The result is read before the using block disposes the verifier.
                return assemblyInfo.ValidationResult;
            }
        }
    }
}
