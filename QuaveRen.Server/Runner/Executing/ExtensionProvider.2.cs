/*
 * Base for name-keyed extension factories: creation is serialized, failures become exceptions and
 * each instance is wrapped with its name.
 */
using System;

namespace QuaveRen.Server.Runner.Executing
{
    abstract class ExtensionProvider<TExtension>
        where TExtension : class
    {
        /// <summary>
        /// Static in a generic class, so there is one lock per TExtension type, shared by all
        /// providers of that type.
        /// </summary>
        static readonly object SyncRoot = new object();

        protected abstract TExtension InstantiateExtension(string name);

        public IReportExtension<TExtension> FetchExtension(string name)
        {
            TExtension instance;
            lock (SyncRoot)
            {
                instance = InstantiateExtension(name);
                if (instance == null)
                    throw new InvalidOperationException(string.Format("Failed to instantiate renderer for '{0}'.", name));
                return new ExtensionImpl(name, instance);
            }
        }

        /// <summary>
        /// Nothing is pooled, so releasing is a no-op; callers still call it in finally blocks.
        /// </summary>
        public void ReleaseExtension(IReportExtension<TExtension> extension)
        {}

        class ExtensionImpl : IReportExtension<TExtension>
        {
            public ExtensionImpl(string name, TExtension instance)
            {
                Name = name;
                Instance = instance;
            }

            public string Name { get; private set; }

            public TExtension Instance { get; private set; }
        }

    }
}
