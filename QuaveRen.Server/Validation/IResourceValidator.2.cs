/*
 * Contract for checking a resource's content, read from a stream, into a ValidationResult.
 */
using System.IO;
using QuaveRen.Server.Errors;
using QuaveRen.Server;

namespace QuaveRen.Server.Validation
{
	public interface IResourceValidator
	{
		ValidationResult Validate(Stream stream);
	}
}
