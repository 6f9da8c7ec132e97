/*
 * Hosts the runner's WCF service. Each operation opens a trace block and forwards the call through
 * With to a service from the adapter's provider: IAgent for connection checks and ICache for cache
 * operations. Data contracts are converted to cache types on the way in, and back to contracts on
 * the way out. Every operation logs the message and stack trace of any failure and then rethrows
 * the same exception, so the fault still reaches the caller.
 */
using System;
using System.Security.Permissions;
using System.ServiceModel;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting.Runner;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner.Remoting
{
    [ServiceBehavior(Name = "RunnerService", Namespace = ServiceContract.Namespace)]
    public class RunnerServiceImpl : AdapterService, IRunnerService
    {
        public RunnerServiceImpl()
        {
        }

        public RunnerServiceImpl(QuaveRen.Server.Servicing.IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public void CheckConnection()
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "CheckConnection"))
            {
                try
                {
                    With<IAgent>(x => x.CheckConnection());
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    // A bare throw keeps the original stack trace after logging.
                    throw;
                }
            }
        }

        public void Insert(CacheItem item)
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "Insert", item))
            {
                try
                {
                    // The expiration passes through OrIncomingHeader before conversion. The value
                    // is rebuilt from its contract together with item.MetaData.
                    With<ICache>(x => x.Insert(item.Key, item.Priority, item.Expiration.OrIncomingHeader().FromDataContract(), item.Value.FromDataContract(item.MetaData)));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public void ResetExpiration(CacheItemExpiration itemExpiration)
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "ResetExpiration", itemExpiration))
            {
                try
                {
                    With<ICache>(x => x.ResetExpiration(itemExpiration.Key, itemExpiration.Priority, itemExpiration.Expiration.OrIncomingHeader().FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public CacheValue Get(CacheKey key)
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "Get", key))
            {
                try
                {
                    // StartPosition and Length both zero select the whole value. Any other pair
                    // takes the ranged Get, so start 100 with length 50 reads that range, and
                    // start 100 with length 0 still goes down the ranged path.
                    return key.StartPosition == 0 && key.Length == 0
                        ? With<ICache, CacheValue>(x => x.Get(key.Value).ToDataContract())
                        : With<ICache, CacheValue>(x => x.Get(key.Value, key.StartPosition, key.Length).ToDataContract());
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public void Remove(CacheKey key)
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "Remove", key))
            {
                try
                {
                    // Only key.Value is used. The position and length fields play no part in
                    // removal.
                    With<ICache>(x => x.Remove(key.Value));
                }
                catch (Exception e)
                {
                    DiagContext.Runner.TraceError("A runner error occurred. Error message: " + e.Message);
                    DiagContext.Runner.TraceInformation("Stack trace: " + Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
    }

}
