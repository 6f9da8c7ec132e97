/*
 * Gathers a snapshot of this agent: its id and the given status, plus a string dictionary with the
 * agent version, host name, processor count, memory figures, CPU frequency and an empty
 * executing-tasks entry. When a metadata provider was supplied, the runner and diagnostics
 * metadata endpoints are added in serialized form. The registration code takes an instance of this
 * class from the service container to build the agent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting.Diagnostics;
using Microsoft.Win32;

namespace QuaveRen.Server.Runner
{
	internal class StateProvider
	{
		private const string AgentVersionProperty = "AgentVersion";
		private const string AgentHostProperty = "AgentHost";
		private const string ProcessorCountProperty = "ProcessorCount";
		private const string MemoryLoadProperty = "MemoryLoad";
		private const string AvailablePhysicalMemoryProperty = "AvailablePhysicalMemory";
		private const string AvailablePageFileProperty = "AvailablePageFile";
		private const string CpuFrequencyProperty = "CPUFrequency";
		private const string RunnerMexEndpointProperty = "RunnerMexEndpoint";
		private const string DiagnosticMexEndpointProperty = "DiagnosticMexEndpoint";
		private const string ExecutingTasksProperty = "ExecutingTasks";

		private readonly RunnerMetadataProvider _metadataProvider;

		public StateProvider(RunnerMetadataProvider metadataProvider)
		{
			_metadataProvider = metadataProvider;
		}

		public AgentState Collect(AgentStatus agentStatus)
		{
			var memoryStatus = new MemoryStatus();
			// Reads the first processor's entry; if the key is missing, the frequency is reported
			// as "0".
			RegistryKey processorKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
			int cpuFrequency = 0;
			if (processorKey != null)
				cpuFrequency = (int)processorKey.GetValue("~MHz");

			var properties = new Dictionary<string, string>();
			var state = new AgentState(Resources.Settings.AgentId, agentStatus, properties);
			properties[AgentVersionProperty] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			properties[AgentHostProperty] = GetHostName();
			properties[ProcessorCountProperty] = Environment.ProcessorCount.ToString();
			properties[MemoryLoadProperty] = memoryStatus.MemoryLoad.ToString();
			properties[AvailablePhysicalMemoryProperty] = memoryStatus.AvailablePhysical.ToString();
			properties[AvailablePageFileProperty] = memoryStatus.AvailablePageFile.ToString();
			properties[CpuFrequencyProperty] = cpuFrequency.ToString();
			properties[ExecutingTasksProperty] = "";

			// Without a provider, or when an endpoint does not resolve, its key is left out of the
			// dictionary rather than set to an empty value.
			if (_metadataProvider != null)
			{
				EndpointAddress runnerEndpoint = _metadataProvider.Resolve(RunnerMetadataProvider.Service.Runner);
				if (runnerEndpoint != null)
					properties[RunnerMexEndpointProperty] = runnerEndpoint.SerializeToString();

				EndpointAddress diagnosticEndpoint = _metadataProvider.Resolve(RunnerMetadataProvider.Service.Diagnostics);
				if (diagnosticEndpoint != null)
					properties[DiagnosticMexEndpointProperty] = diagnosticEndpoint.SerializeToString();
			}
			return state;
		}

		/// <summary>
		/// Prefers the DNS host name; any failure is traced as a warning and the NetBIOS name from
		/// Environment is returned instead.
		/// </summary>
		public static string GetHostName()
		{
			try
			{
				return Dns.GetHostName();
			}
			catch (Exception ex)
			{
				DiagContext.Runner.TraceWarning(ex.ToString());
				return Environment.MachineName;
			}
		}
	}
}
