/*
 * Procedure contract with the table contract values plus a parameter list that is created empty
 * with the object and is never replaced, only filled.
 */
using System.Collections.Generic;
namespace QuaveRen.Server.Management.Data
{
    internal sealed class ProcedureContract : TableContract 
    {
        private readonly IList<ParameterContract> _parameters = new List<ParameterContract>();

        public IList<ParameterContract> Parameters
        {
            get
            {
                return _parameters;
            }
        }
    }
}
