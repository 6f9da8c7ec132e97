/*
 * Table contract plus a procedure's parameters, held in one list created empty and filled in
 * place.
 */
using System.Collections.Generic;

namespace QuaveRen.Server.Management.Data
{
    internal sealed class ProcedureContract : TableContract
    {
        public IList<ParameterContract> Parameters { get { return _parameters; } }

        private readonly IList<ParameterContract> _parameters = new List<ParameterContract>();
    }
}
