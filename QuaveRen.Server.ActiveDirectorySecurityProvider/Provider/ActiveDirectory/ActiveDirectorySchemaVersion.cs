namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory
{
    /// <summary>
    /// Windows Server Active Directory schema version.
    /// Source: http://msdn.microsoft.com/en-us/library/ms679958(v=vs.85).aspx
    /// </summary>
    internal enum ActiveDirectorySchemaVersion
    {
        /// <summary>
        /// Unknown schema version.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Windows 2000 Server
        /// </summary>
        WindowsServer2000 = 13,

        /// <summary>
        /// Windows Server 2003 RTM (Or Windows 2003 Server with SP1 or SP2)
        /// </summary>
        WindowsServer2003RtmSp1Sp2 = 30,

        /// <summary>
        /// Windows Server 2003 R2
        /// </summary>
        WindowsServer2003R2 = 31,

        /// <summary>
        /// Windows Server 2008 RTM
        /// </summary>
        WindowsServer2008Rtm = 44,

        /// <summary>
        /// Windows Server 2008 R2
        /// </summary>
        WindowsServer2008R2 = 47,

        /// <summary>
        /// Windows Server 2012 Release Candidate
        /// </summary>
        WindowsServer2012Rc = 56
    }
}
