/*
 * Base for categories and tests; the KnownType entries let the serializer send either subtype
 * wherever a DiagnosticItem is declared.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Remoting.Diagnostics
{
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
