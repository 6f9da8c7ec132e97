using System.Runtime.Serialization;

namespace QuaveRen.Server.Execution
{
    /// <remarks><threadsafety>Constants are safe for concurrent reads.</threadsafety></remarks>
    [DataContract(Namespace = Namespace.Ars)]
    public enum AgentStatus
    {
        /// <summary>Indicates installed state.</summary>
        [EnumMember] Installed,
        /// <summary>Indicates ready state.</summary>
        [EnumMember] Ready,
        /// <summary>Indicates working state.</summary>
        [EnumMember] Working,
        /// <summary>Indicates shutted down state.</summary>
        [EnumMember] ShuttedDown,
        /// <summary>Indicates uninstalled state.</summary>
        [EnumMember] Uninstalled,
        [EnumMember] Unknown,
        [EnumMember] Retiring,
        ShutDown = ShuttedDown,
        Registration = Installed,
        Initialized = Installed,
        Online = Ready,
        Idle = Ready,
        Busy = Working,
        Offline = ShuttedDown,
        Retired = ShuttedDown,
        Unregister = Uninstalled
    }
}
