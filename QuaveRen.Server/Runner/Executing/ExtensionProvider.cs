/*
 * Hands out report extensions by name. FetchExtension asks the subclass's InstantiateExtension for
 * an instance under a lock and wraps it together with its name. ReleaseExtension takes an
 * extension back and does nothing with it.
 */
using System;

namespace QuaveRen.Server.Runner.Executing
{
    internal abstract class ExtensionProvider<TExtension> where TExtension : class
    {
        protected abstract TExtension InstantiateExtension(string name);

        private class ExtensionImpl : IReportExtension<TExtension>
        {
            public ExtensionImpl(string name, TExtension instance)
            {
                Name = name;
                Instance = instance;
            }

            #region IReportExtension<TExtension> Members

            public string Name { get; private set; }
            public TExtension Instance { get; private set; }
            #endregion
        }

        /// <summary>
        /// A null instance becomes an InvalidOperationException, so callers never receive a wrapper
        /// whose Instance is null.
        /// </summary>
        public IReportExtension<TExtension> FetchExtension(string name)
        {
            lock (SyncRoot)
            {
                var instance = InstantiateExtension(name);
                if (instance == null)
                {
                    throw new InvalidOperationException(
                        string.Format("Failed to instantiate renderer for '{0}'.", name));
                }
                return new ExtensionImpl(name, instance);
            }
        }

        public void ReleaseExtension(IReportExtension<TExtension> extension)
        {
            //Nothing to do here.
        }

        /// <summary>
        /// The field is static in a generic class, so every provider with the same TExtension
        /// shares one lock and their instantiations run one at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();
    }
}
