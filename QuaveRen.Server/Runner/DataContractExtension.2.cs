/*
 * Converts between the remoting data contracts and the server's internal agent registration,
 * expiration and cache value types, in both directions.
 */
namespace QuaveRen.Server.Runner
{
    using System;
    using System.Collections.Generic;
    using QuaveRen.Server.Caching;
    using Implementation = QuaveRen.Server.Implementation;
    using ReportRemoting = QuaveRen.Server.Remoting.Runner;
    using QuaveRen.Server.Remoting.Controller;

    internal static class DataContractExtension
    {
        public static Execution.IAgentRegistration FromDataContract(this AgentRegistration registration)
        {
            // The contract Id is parsed as a Guid string, so a malformed Id throws.
            return new QuaveRen.Server.Remoting.RemoteAgentRegistration(new Guid(registration.Id));
        }

        public static IExpiration FromDataContract(this Expiration expiration)
        {
            if (expiration is SlidingExpiration)
            {
                // A sliding contract maps to an implementation with no absolute part, and an
                // absolute one to no sliding part; any other subtype, or null, throws.
                return new Implementation.Expiration(null, (expiration as SlidingExpiration).Value);
            }

            if (expiration is AbsoluteExpiration)
            {
                return new Implementation.Expiration((expiration as AbsoluteExpiration).Value, null);
            }

            throw new Exception(@"only sliding or absolute expirations are supported");
        }

        public static Expiration ToDataContract(this IExpiration expiration)
        {
            if (expiration is Implementation.Expiration)
            {
                var expirationImpl = expiration as Implementation.Expiration;
                // Absolute is checked first, so if both parts are set only the absolute one
                // survives the conversion.
                if (expirationImpl.Absolute != Implementation.Expiration.NoAbsoluteExpiration)
                {
                    return new AbsoluteExpiration
                    {
                        Value = expirationImpl.Absolute
                    };
                }
                if (expirationImpl.Sliding != Implementation.Expiration.NoSlidingExpiration)
                {
                    return new SlidingExpiration
                    {
                        Value = expirationImpl.Sliding
                    };
                }
            }

            // Reached when neither part is set or the value is not an Implementation.Expiration.
            throw new ArgumentException(@"expiration must have sliding or absolute expiration");
        }

        public static ICacheValue FromDataContract(this System.IO.Stream value, IDictionary<string, string> metaData)
        {
            return new Caching.RemoteCacheValue(metaData, value);
        }

        public static AgentRegistration ToDataContract(this Execution.IAgentRegistration registration)
        {
            return new AgentRegistration { Id = registration.Id.ToString() };
        }

        public static ReportRemoting.CacheValue ToDataContract(this ICacheValue value)
        {
            // A null cache value becomes a contract with empty metadata and Stream.Null, so
            // callers always receive a non-null value.
            if (value == null)
            {
                return new ReportRemoting.CacheValue
                {
                    MetaData = new Dictionary<string, string>(),
                    Value = System.IO.Stream.Null
                };
            }

            // Metadata is copied into a new dictionary, and a null stream is replaced by
            // Stream.Null.
            return new ReportRemoting.CacheValue
            {
                MetaData = new Dictionary<string, string>(value.MetaData),
                Value = value.Value ?? System.IO.Stream.Null
            }; 
        }
    }
}
