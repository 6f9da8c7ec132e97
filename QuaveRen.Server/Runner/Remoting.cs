/*
 * Provides cancellation token sources that are passed between application domains by reference
 * through MarshalByRefObject. One is backed by a real CancellationTokenSource; the other always
 * yields CancellationToken.None. A single shared registration reports Settings.AgentId as its Id.
 */
using System;
using System.Threading;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner
{
	public class InterAppDomainCancellable : MarshalByRefObject, ITokenSource, IDisposable
	{
		readonly CancellationTokenSource cts;

		public InterAppDomainCancellable()
		{
			cts = new CancellationTokenSource();
		}

		public void Cancel()
		{
			// Repeated calls cancel only once; later calls find IsCancellationRequested already
			// set and do nothing.
			if (cts != null && !cts.IsCancellationRequested)
				cts.Cancel();
		}

		public CancellationToken Token
		{
			get { return cts.Token; }
		}

		public void Dispose()
		{
			cts.Dispose();
		}
	}

	public class InterAppDomainCancellableNone : MarshalByRefObject, ITokenSource
	{
		public CancellationToken Token
		{
			get { return CancellationToken.None; }
		}
	}

	sealed class RunnerAgentRegistration : IAgentRegistration
	{
		RunnerAgentRegistration()
		{
		}

		public static readonly IAgentRegistration Instance = new RunnerAgentRegistration();

		public Guid Id { get { return Settings.AgentId; } }
	}
}
