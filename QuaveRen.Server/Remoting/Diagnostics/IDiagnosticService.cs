/*
 * Declares a WCF service contract whose single request-reply operation runs diagnostics for the
 * given categories and string parameters, returning a DiagnosticResult.
 */
using System.Collections.Generic;

using System.ServiceModel;

namespace QuaveRen.Server.Remoting.Diagnostics {

    [ServiceContract( Namespace = "http://schemas.datadynamics.com/quaverenserver" , Name = "DiagnosticService" )]
    public interface IDiagnosticService {

        [OperationContract]
        DiagnosticResult Diagnose( ICollection<Categories> categories , IDictionary<string , string> parameters );

    }

}
