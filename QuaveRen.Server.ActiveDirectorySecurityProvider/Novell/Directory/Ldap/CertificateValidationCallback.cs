using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Directory.Ldap
{	
	/// <summary>
	/// Provides the ability to handle certificate validation (WARNING: these are new LDAP 2.0 features)
	/// </summary>
	/// <param name="certificate">certificate to validate</param>
	/// <param name="certificateErrors">status of certificate</param>
	public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);
}
