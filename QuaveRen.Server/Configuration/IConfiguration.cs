using System.Collections.Generic;

namespace QuaveRen.Server.Configuration
{
    /// <remarks><threadsafety>All members are safe for concurrent access.</threadsafety></remarks>
    public interface IConfiguration
    {
        /// <summary>
        /// Settings are read and written as a whole string dictionary per section.
        /// </summary>
        IDictionary<string, string> Get(ConfigurationSection section);
        void Set(ConfigurationSection section, IDictionary<string, string> settings);
    }
}
