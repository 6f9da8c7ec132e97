/*
 * Converts between the remoting data-contract types and the server's own interfaces for agent
 * registrations, expirations and cache values, as extension methods written as x.ToDataContract()
 * or x.FromDataContract(). Registrations travel as the string form of their Guid, expirations map
 * onto either a sliding or an absolute contract subclass, and cache values carry their metadata
 * and stream across.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Runner;
using AgentRegistration = QuaveRen.Server.Remoting.Controller.AgentRegistration;
using Expiration = QuaveRen.Server.Remoting.Runner.Expiration;

namespace QuaveRen.Server.Runner
{
    static class DataContractExtension
    {
        public static IAgentRegistration FromDataContract(this AgentRegistration registration)
        {
            // new Guid(string) throws for null or malformed text, so the contract Id must hold a
            // parseable Guid such as the string that ToDataContract writes.
            return new RemoteAgentRegistration(new Guid(registration.Id));
        }
        public static IExpiration FromDataContract(this Expiration expiration)
        {
            // Sliding is tested before absolute, and the unused side is passed as null; any other
            // Expiration subclass reaches the exception below.
            if (expiration is SlidingExpiration)
                return new Server.Implementation.Expiration(absolute: null, sliding: (expiration as SlidingExpiration).Value);

            if (expiration is AbsoluteExpiration)
                return new Server.Implementation.Expiration(absolute: (expiration as AbsoluteExpiration).Value, sliding: null);

            throw new Exception("only sliding or absolute expirations are supported");
        }
        public static Expiration ToDataContract(this IExpiration expiration)
        {
            // Only the server's own Expiration class is mapped; any other IExpiration
            // implementation throws ArgumentException.
            if (expiration is Server.Implementation.Expiration)
            {
                var value = expiration as Server.Implementation.Expiration;
                // Each side is compared with its No... sentinel, so absolute wins when both are
                // set, and an expiration with neither set falls through to the ArgumentException.
                if (value.Absolute != Server.Implementation.Expiration.NoAbsoluteExpiration)
                    return new AbsoluteExpiration() { Value = value.Absolute };

                if (value.Sliding != Server.Implementation.Expiration.NoSlidingExpiration)
                    return new SlidingExpiration() { Value = value.Sliding };
            }

            throw new ArgumentException("expiration must have sliding or absolute expiration");
        }
        public static ICacheValue FromDataContract(this System.IO.Stream value, IDictionary<string, string> metaData)
        {
            // The stream and metadata are handed straight to RemoteCacheValue; this method does
            // not read the stream.
            return new Caching.RemoteCacheValue(metaData, value);
        }
        public static AgentRegistration ToDataContract(this IAgentRegistration registration)
        {
            // Guid.ToString() gives the default hyphenated form, which FromDataContract parses
            // back into the same Guid.
            return new AgentRegistration() { Id = registration.Id.ToString() };
        }
        public static CacheValue ToDataContract(this ICacheValue value)
        {
            // A null cache value still yields a contract with empty metadata and Stream.Null, and
            // a null stream is replaced by Stream.Null, so the contract never carries null fields;
            // the metadata is copied into a new dictionary.
            return value == null ? new CacheValue
            {
                MetaData = new Dictionary<string, string>(),
                Value = System.IO.Stream.Null
            } : new CacheValue
            {
                MetaData = new Dictionary<string, string>(value.MetaData),
                Value = value.Value ?? System.IO.Stream.Null
            };
        }
    }
}
