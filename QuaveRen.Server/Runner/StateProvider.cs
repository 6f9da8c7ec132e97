/*
 * Builds a snapshot of this agent's state: its id and status, plus a string dictionary of agent
 * version, host name, processor count, memory figures and CPU frequency. When a metadata provider
 * is supplied, the serialized runner and diagnostics endpoint addresses are added too. GetHostName
 * is public and static for use on its own.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using Microsoft.Win32;

namespace QuaveRen.Server.Runner
{
    internal class StateProvider
    {
        /// <summary>
        /// May be null, in which case the endpoint properties are left out.
        /// </summary>
        private readonly RunnerMetadataProvider _metadataProvider;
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

        public StateProvider(RunnerMetadataProvider metadataProvider)
        {
            _metadataProvider = metadataProvider;
        }

        public AgentState Collect(AgentStatus agentStatus)
        {
            var memoryStatus = new MemoryStatus();
            // The frequency is read from the "~MHz" value of the registry key for processor 0; if
            // the key is absent the reported frequency stays 0.
            var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            var cpuFreq = 0;
            if (cpu != null)
            {
                // The unboxing cast expects the value to be stored as a 32-bit integer.
                cpuFreq = (int) cpu.GetValue("~MHz");
            }

            var properties = new Dictionary<string, string>();
            var result = new AgentState(Settings.AgentId, agentStatus, properties);

            properties[AgentVersionProperty] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            properties[AgentHostProperty] = GetHostName();
            properties[ProcessorCountProperty] = Environment.ProcessorCount.ToString();
            // Memory figures come from a single MemoryStatus taken at the start of the call.
            properties[MemoryLoadProperty] = memoryStatus.MemoryLoad.ToString();
            properties[AvailablePhysicalMemoryProperty] = memoryStatus.AvailablePhysical.ToString();
            properties[AvailablePageFileProperty] = memoryStatus.AvailablePageFile.ToString();
            properties[CpuFrequencyProperty] = cpuFreq.ToString();

            // The executing-tasks key is always present, holding an empty string.
            properties[ExecutingTasksProperty] = "";
            if (_metadataProvider != null)
            {
                var runnerMex = _metadataProvider.Resolve(RunnerMetadataProvider.Service.Runner);
                // Each endpoint key is added only when its address resolves to a non-null value.
                if (runnerMex != null)
                {
                    properties[RunnerMexEndpointProperty] = runnerMex.SerializeToString();
                }

                var diagnosticMex = _metadataProvider.Resolve(RunnerMetadataProvider.Service.Diagnostics);
                if (diagnosticMex != null)
                {
                    properties[DiagnosticMexEndpointProperty] = diagnosticMex.SerializeToString();
                }
            }

            return result;
        }

        public static string GetHostName()
        {
            try
            {
                // If DNS lookup of the host name throws, the exception is traced as a warning and
                // Environment.MachineName is returned instead.
                return Dns.GetHostName();
            }
            catch (Exception e)
            {
                DiagContext.Runner.TraceWarning(e.ToString());
                return Environment.MachineName;
            }
        }
    }
}
