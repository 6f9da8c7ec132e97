/*
 * Base of the diagnostic tree. Its KnownType attributes let members typed as DiagnosticItem carry
 * categories or tests.
 */
using System.Runtime.Serialization;


namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Element of <see cref="DiagnosticResult"/> items.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    [KnownType(typeof(DiagnosticCategory))]
    [KnownType(typeof(DiagnosticTest))]
    public class DiagnosticItem
    {
        protected DiagnosticItem()
        {
        }
    }
}
