/*
 * Sends a diagnostic call to every client endpoint configured for the diagnostic service contract,
 * queuing one pool work item per endpoint. All returned items are merged into a shared
 * synchronized collection. The method waits on one event per endpoint and then publishes the
 * merged results.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Configuration;
using System.Threading;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Management.Hospital
{
	class ServiceFixture
	{
		[DiagnosticTest(AreParametersRequired = true)]
		public void DiagnoseServices(IDictionary<string, string> parameters)
		{
			var items = new SynchronizedCollection<DiagnosticItem>();
			var handles = new List<AutoResetEvent>();

			try
			{
				var clientSection = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;
				if (clientSection == null)
				{
					// Without a client section there is nothing to call; the finally block still
					// publishes the empty collection.
					return;
				}
				// Contract names are matched case-insensitively against the interface's full name.
				foreach (var endpoint in clientSection.Endpoints.OfType<ChannelEndpointElement>().Where(x => string.Compare(x.Contract, typeof(IDiagnosticService).FullName, true) == 0))
				{
					var handle = new AutoResetEvent(false);
					handles.Add(handle);
					ThreadPool.QueueUserWorkItem(
						eventHandle =>
						{
							try
							{
								using (var proxy = ServiceChannelFactory<IDiagnosticServiceChannel>.Create(endpoint.Name))
								{
									// Each call gets its own copy of the parameters, so concurrent
									// calls never share one dictionary.
									var results = proxy.Diagnose(null, new Dictionary<string, string>(parameters));
									foreach (var item in results.Items)
									{
										items.Add(item);
									}
								}
							}
							catch (Exception ex)
							{
								// Any failure, whether connecting or calling, becomes a single
								// failure item naming the endpoint address, so one unreachable
								// service does not hide the others.
								items.Add(new DiagnosticTest(DiagnosticTestStatus.Failure, DiagMessage.Create("DiagnosticNotAccessible", endpoint.Address), new Detail(DiagMessage.Create("DiagnosticNotAccessibleInfo"), ex)));
							}
							((AutoResetEvent)eventHandle).Set();
						}, handle);
				}
				if (handles.Count > 0)
					WaitHandle.WaitAll(handles.ToArray());
			}
			finally
			{
				DiagAssert.Populate(items);
			}
		}
	}
}
