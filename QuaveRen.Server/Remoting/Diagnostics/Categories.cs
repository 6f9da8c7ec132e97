/*
 * Defines a 64-bit flag set of diagnostic test categories in which every member except NoCategory
 * owns one distinct bit, so categories combine with bitwise OR and are checked with AND or
 * HasFlag.
 */
namespace QuaveRen.Server.Remoting.Diagnostics {
    /// <summary>
    /// Diagnostic test categories, combined as flags (a test may belong to several, and
    /// RequireParameters marks tests that need the request's parameters).
    /// </summary>
    [System.Flags]
    public enum Categories : long {
        /// <summary>
        /// HasFlag(NoCategory) is true for any value, so to test for no category, compare the value
        /// with zero.
        /// </summary>
        NoCategory = 0,
        Licensing = 1L << 0,
        Controller = 1L << 1,
        ReportServices = 1L << 2,
        StorageService = 1L << 3,
        Site = 1L << 4,
        SystemEnvironment = 1L << 5,
        Policy = 1L << 6,
        WindowsServices = 1L << 7,
        SmtpServer = 1L << 8,
        Communication = 1L << 9,
        Integrity = 1L << 10,
        Data = 1L << 11,
        InstallerLogs = 1L << 12,
        Runner = 1L << 13,
        AgentInformation = 1L << 14,
        Assemblies = 1L << 15,
        Client = 1L << 16,
        Configuration = 1L << 17,
        Custom = 1L << 18,
        Designer = 1L << 19,
        Engine = 1L << 20,
        Environment = 1L << 21,
        Host = 1L << 22,
        Information = 1L << 23,
        Installer = 1L << 24,
        LicenseInformation = 1L << 25,
        ProductRegistry = 1L << 26,
        RequireParameters = 1L << 27,
        ServerConfiguration = 1L << 28,
        Service = 1L << 29,
        Storage = 1L << 30,
        System = 1L << 31,
        /// <summary>
        /// The 1L literal keeps shifts of 32 and more valid; an int cannot hold this bit or any bit
        /// above it.
        /// </summary>
        SystemConfiguration = 1L << 32,
        Trace = 1L << 33,
        WebServices = 1L << 34,
        Website = 1L << 35
    }
}
