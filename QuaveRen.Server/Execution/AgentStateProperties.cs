namespace QuaveRen.Server.Execution
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    public static class AgentStateProperties
    {
        /// <summary>
        /// Gets version of the agent. A <see cref="System.Version"/> instance.
        /// </summary>
        public const string AgentVersion = "AgentVersion";

        /// <summary>
        /// Gets managed hostname of the agent. A <see cref="string"/> instance.
        /// </summary>
        public const string AgentHost = "AgentHost";

        /// <summary>
        /// Gets key used to activate the license. A <see cref="string"/> instance.
        /// </summary>
        public const string ProductKey = "ProductKey";

        /// <summary>
        /// Gets the status of the license request. A <see cref="object"/> instance.
        /// </summary>
        public const string LicenseStatus = "LicenseStatus";

        /// <summary>
        /// Gets the connection status. A <see cref="object"/> instance.
        /// </summary>
        public const string ConnectionStatus = "ConnectionStatus";

        /// <summary>
        /// Gets the runner MEX endpoint of the agent. A <see cref="string"/> instance.
        /// </summary>
        public const string RunnerMexEndpoint = "RunnerMexEndpoint";

        /// <summary>
        /// Gets the diagnostic MEX endpoint of the agent. A <see cref="string"/> instance.
        /// </summary>
        public const string DiagnosticMexEndpoint = "DiagnosticMexEndpoint";

        /// <summary>
        /// Gets count of processors. A <see cref="int"/> instance.
        /// </summary>
        public const string ProcessorCount = "ProcessorCount";

        /// <summary>
        /// Gets count of executing tasks. A <see cref="int"/> instance.
        /// </summary>
        public const string ExecutingTasks = "ExecutingTasks";

        /// <summary>
        /// Gets available physical memory. A <see cref="ulong"/> instance.
        /// </summary>
        public const string AvailablePhysicalMemory = "AvailablePhysicalMemory";

        /// <summary>
        /// Gets CPU frequency in GHz. A <see cref="double"/> instance.
        /// </summary>
        public const string CpuFrequency = "CPUFrequency";
    }
}
