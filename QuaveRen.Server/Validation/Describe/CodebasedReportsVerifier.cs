/*
 * Runs assembly validation inside a separate AppDomain, so that the uploaded assembly and
 * everything it loads can be discarded by unloading that domain. The domain is created lazily on
 * the first call and reused by later calls on the same instance. Dispose unloads it.
 */
namespace QuaveRen.Server.Validation.Describe
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Scheduling;
    using GrapeCity.QuaveRen;

    internal sealed class CodebasedReportsVerifier : IDisposable
    {
        private AppDomain _sandbox;

        public AssemblyInfo ValidateAssembly(byte[] rawAssembly)
        {
            if (rawAssembly == null)
            {
                throw new ArgumentNullException("rawAssembly");
            }

            var type = typeof(AssemblyVerifierImpl);
            var assemblyName = type.Assembly.FullName;

            // The sandbox is built once. Its base directory is the web application's bin folder
            // under ASP.NET, and otherwise the folder holding this assembly, so the verifier type
            // can be loaded there.
            if (_sandbox == null)
            {
                var basePath = HttpContext.Current != null
                                     ? HttpContext.Current.Server.MapPath("~/bin")
                                     : Path.GetDirectoryName(typeof(AssemblyVerifierImpl).Assembly.Location);

                var setup = new AppDomainSetup { ApplicationBase = basePath };

                var arName = typeof(SectionReport).Assembly.GetName();

                // The sandbox configuration carries binding redirect rules built from the version
                // and public key token of the SectionReport assembly this process uses.
                var configData = Encoding.UTF8.GetBytes(BindingRedirectRules.GetRuntimeSandboxConfigData(arName.Version, arName.GetPublicKeyToken()));
                setup.SetConfigurationBytes(configData);

                _sandbox = AppDomain.CreateDomain("Sandbox", AppDomain.CurrentDomain.Evidence, setup);
            }

            // Each call creates a fresh AssemblyVerifierImpl inside the sandbox. The unwrapped
            // value is a proxy, so Validate executes in the sandbox.
            var verifier = (AssemblyVerifierImpl)_sandbox.CreateInstance(assemblyName, type.FullName).Unwrap();
            return verifier.Validate(rawAssembly);
        }

        public void Dispose()
        {
            if (_sandbox != null)
            {
                // Unloading releases every assembly that validation loaded. Clearing the field
                // lets a later ValidateAssembly call build a new sandbox.
                AppDomain.Unload(_sandbox);
                _sandbox = null;
            }
        }
    }
}
