/*
 * Marks a method as a diagnostic test, at most once per method and not inherited.
 */
using System;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class DiagnosticTestAttribute : Attribute
    {
        public Categories Category { get; set; }

        public bool AreParametersRequired { get; set; }
    }
}
