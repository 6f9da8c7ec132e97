/*
 * Turns an ExceptionFault back into an Exception by converting the inner chain first and wrapping
 * the outer exception around it; a null fault yields null.
 */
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
            // Type.GetType returns null when the type cannot be resolved in this process, which
            // leads to the plain Exception fallback.
            Type type = Type.GetType(exceptionFault.AssemblyQualifiedName);
            Exception inner = ConvertToException(exceptionFault.InnerException);
            Exception result = null;
            if (type != null)
            {
                try
                {
                    // Tries a (string, Exception) constructor; a type without one throws
                    // MissingMethodException, which is swallowed so the fallback applies. Stack
                    // trace and help link are not restored onto the result.
                    result = (Exception)Activator.CreateInstance(type, new object[] {exceptionFault.Message,
                        inner});
                }
                catch (MissingMethodException)
                {
                }
            }
            if (result == null)
            {
                result = new Exception(exceptionFault.Message, inner);
            }
            var dict = exceptionFault.Data.FromBinaryData<IDictionary>();

            foreach (DictionaryEntry pair in dict)
            {
                result.Data.Add(pair.Key, pair.Value);
            }
            return result;
        }
    }
}
