using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Remoting.Controller
{
    public static class ExceptionFaultExtension
    {
        public static Exception ConvertToException(this ExceptionFault exceptionFault)
        {
            if (exceptionFault == null)
            {
                return null;
            }
            Type type = Type.GetType(exceptionFault.AssemblyQualifiedName);
            var result = (Exception)Activator.CreateInstance(type, new object[] {exceptionFault.Message,
                        ConvertToException(exceptionFault.InnerException)});
            var dict = exceptionFault.Data.FromBinaryData<IDictionary>();

            foreach (DictionaryEntry pair in dict)
            {
                result.Data.Add(pair.Key, pair.Value);
            }
            return result;
        }
    }
}
