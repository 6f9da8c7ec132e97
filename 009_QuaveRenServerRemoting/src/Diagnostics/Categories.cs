namespace QuaveRen.Server.Remoting.Diagnostics {
    /// <summary>
    /// Members take implicit values from zero, with NoCategory as zero, so reordering or inserting
    /// members changes their numbers.
    /// </summary>
    public enum Categories {
        NoCategory,
        Licensing,
        Controller,
        ReportServices,
        StorageService,
        Site,
        SystemEnvironment,
        Policy,
        WindowsServices,
        SmtpServer,
        Communication,
        Integrity,
        Data,
        InstallerLogs,
        Runner
    }
}
