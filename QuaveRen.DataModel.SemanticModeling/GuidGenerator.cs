using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

#if DEBUG || NUNIT
[assembly: SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Scope = "type", Target = "QuaveRen.DataModel.SemanticModeling.MockGuidGenerator")]
#endif

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Represents a GUID generator.
    /// </summary>
    public class GuidGenerator
    {
        static private GuidGenerator _instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="GuidGenerator"/> class.
        /// </summary>
        protected GuidGenerator()
        {
        }


        /// <summary>
        /// Gets an instance of the class.
        /// </summary>
        /// <value>An instance of the class.</value>
        internal static GuidGenerator Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new GuidGenerator();
                        }
                    }
                }
                return _instance;
            }
        }

        [Conditional("NUNIT")]
        [Conditional("DEBUG")]
        public static void SetMockGuidGenerator()
        {
            lock (_syncRoot)
            {
                _instance = new MockGuidGenerator();
            }
        }

        [Conditional("NUNIT")]
        [Conditional("DEBUG")]
        public static void SetRealGuidGenerator()
        {
            lock (_syncRoot)
            {
                _instance = new GuidGenerator();
            }
        }

        /// <summary>
        /// Create new Guid.
        /// </summary>
        /// <returns>The real GUID.</returns>
        internal virtual Guid NewGuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// Represents an object for synchronizing the access to the singleton.
        /// </summary>
        private static object _syncRoot = new object();
    }

    /// <summary>
    /// Generates GUID to contract data objects in mock mode.
    /// </summary>
    internal class MockGuidGenerator : GuidGenerator
    {
        /// <summary>
        /// Holds the ordinal of the next generated GUID.
        /// </summary>
        private uint lastOrdinal = 0;

        /// <summary>
        /// Generates monotonic guid.
        /// </summary>
        /// <returns>An artificial dummy GUID.</returns>
        internal override Guid NewGuid()
        {
            return new Guid(lastOrdinal++, 2989, 0xffff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff);
        }
    }
}
