/*
 * A WCF service for the runner that exposes a connection check and cache operations. Each method
 * opens a MethodTraceBlock with its name and arguments, then uses the inherited With helper to run
 * a lambda against an IAgent or ICache, converting to and from data contracts. On any exception it
 * traces the message at error level and the stack trace at information level, then rethrows. The
 * trace block encloses the error logging, so failures are traced inside the method's trace scope.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Remoting;
    using QuaveRen.Server.Remoting.Runner;
    using QuaveRen.Server.Servicing;
    using System;
    using System.ServiceModel;
    using CacheItem = QuaveRen.Server.Remoting.Runner.CacheItem;

    /// <summary>
    /// Service implementation class for runner.
    /// </summary>
    [ServiceBehavior(Name = "RunnerService", Namespace = "http://schemas.example/quaverenserver")]
    public class RunnerServiceImpl : AdapterService, IRunnerService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RunnerServiceImpl"/> class.
        /// </summary>
        public RunnerServiceImpl()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RunnerServiceImpl"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public RunnerServiceImpl(QuaveRen.Server.Servicing.IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        #region IRunnerService Members

        /// <summary>
        /// Checks the runner connection.
        /// </summary>
        public void CheckConnection()
        {
            using (new MethodTraceBlock(DiagContext.Runner, this.GetType(), "CheckConnection", new object[0]))
            {
                try
                {
                    // The connection check is forwarded to the agent; any failure is logged and
                    // rethrown unchanged.
                    With((IAgent x) => x.CheckConnection());
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    // A bare throw rethrows the original exception with its stack trace intact, so
                    // the logging here does not alter what the caller sees.
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts the cache item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Insert(CacheItem item)
        {
            // The whole item is passed as the traced argument, so whatever the trace block records
            // about it includes the value.
            using (new MethodTraceBlock(DiagContext.Runner, this.GetType(), "Insert", new object[] { item }))
            {
                try
                {
                    // Expiration and value are converted back from their data contracts. The value
                    // conversion needs the item's MetaData, so both must be present for the insert
                    // to succeed.
                    With((ICache x) => x.Insert(item.Key, item.Priority, item.Expiration.FromDataContract(), item.Value.FromDataContract(item.MetaData)));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Resets the expiration.
        /// </summary>
        /// <param name="itemExpiration">The item expiration.</param>
        public void ResetExpiration(CacheItemExpiration itemExpiration)
        {
            using (new MethodTraceBlock(DiagContext.Runner, this.GetType(), "ResetExpiration", new object[] { itemExpiration }))
            {
                try
                {
                    // Only the key, priority and new expiration are sent; the stored value is
                    // untouched.
                    With((ICache x) => x.ResetExpiration(itemExpiration.Key, itemExpiration.Priority, itemExpiration.Expiration.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public CacheValue Get(CacheKey key)
        {
            using (new MethodTraceBlock(DiagContext.Runner, this.GetType(), "Get", new object[] { key }))
            {
                try
                {
                    // A StartPosition and Length both 0 mean the whole value. Any other pair
                    // requests a slice, so StartPosition 100 with Length 50 calls Get(key, 100,
                    // 50).
                    if (key.StartPosition == 0 && key.Length == 0)
                    {
                        // The cache result is converted to a data contract before it leaves the
                        // service.
                        return With((ICache x) => x.Get(key.Value).ToDataContract());
                    }
                    else
                    {
                        return With((ICache x) => x.Get(key.Value, key.StartPosition, key.Length).ToDataContract());
                    }
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        public void Remove(CacheKey key)
        {
            using (new MethodTraceBlock(DiagContext.Runner, this.GetType(), "Remove", new object[] { key }))
            {
                try
                {
                    // Removal uses only the key value; StartPosition and Length are ignored here.
                    With((ICache x) => x.Remove(key.Value));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
        #endregion
    }
}
