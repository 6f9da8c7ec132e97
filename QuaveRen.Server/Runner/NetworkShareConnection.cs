/*
 * Connects this process to a network share with given credentials through the Windows
 * WNetAddConnection2 call, and drops the connection on disposal. Open maps the Win32 result to
 * exceptions: credential failures become AuthenticationException, no-network and bad-path results
 * become NetworkInformationException, and others surface as Win32Exception. Off Windows, Open only
 * checks that the path is an existing folder and disposal does nothing. Open must be called after
 * construction; Dispose or the finalizer cancels the connection by the same name.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace QuaveRen.Server.Runner
{
    /// <summary>
    /// Represents a connection to a network share.
    /// </summary>
    internal class NetworkShareConnection : IDisposable
    {
        /// <summary>
        /// Winapi error codes which will be handled.
        /// </summary>
        private enum ErrorCode
        {
            /// <summary>
            /// Only these Win32 codes get their own mapping in Open; any other nonzero result is
            /// thrown as a plain Win32Exception.
            /// </summary>
            ERROR_ACCESS_DENIED = 5,
            ERROR_BAD_NET_NAME = 67,
            ERROR_BAD_USERNAME = 2202,
            ERROR_INVALID_PASSWORD = 86,
            ERROR_LOGON_FAILURE = 1326,
            ERROR_NO_NET_OR_BAD_PATH = 1203,
            ERROR_NO_NETWORK = 1222
        }

        /// <summary>
        /// Sequential layout makes the fields marshal in the order of the native NETRESOURCE
        /// structure that WNetAddConnection2 expects, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplayType DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        /// <summary>
        /// The type of resource to make the connection with.
        /// </summary>
        private enum ResourceType
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8
        }

        /// <summary>
        /// The scope of resource.
        /// </summary>
        private enum ResourceScope
        {
            Connected = 1,
            GlobalNetwork = 2,
            Remembered = 3,
            Recent = 4,
            Context = 5
        }

        /// <summary>
        /// The type of resource being displayed.
        /// </summary>
        private enum ResourceDisplayType
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            Shareadmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            Ndscontainer = 0x0b
        }

        /// <summary>
        /// Makes a connection to a network resource using WNetAddConnection2.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// Cancels an existing network connection using WNetCancelConnection2.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string _networkName;
        private readonly NetworkCredential _credentials;

        /// <summary>
        /// Nothing is connected until Open, which reads the credentials' members, so credentials
        /// must not be null on Windows.
        /// </summary>
        public NetworkShareConnection(string networkName, NetworkCredential credentials)
        {
            _networkName = networkName;
            _credentials = credentials;
        }

        public void Open()
        {
            // Without mpr.dll (off Windows) a share is a folder of this machine (e.g. a mount): it
            // is used as it is, and a missing one is reported as a bad path.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // This is the same exception and code as the Windows bad-path case, so callers
                // handle a missing folder the same way on both platforms.
                if (!System.IO.Directory.Exists(_networkName))
                    throw new NetworkInformationException((int)ErrorCode.ERROR_NO_NET_OR_BAD_PATH);
                return;
            }

            // LocalName stays null, so no drive letter is mapped and the share is reached by its
            // remote name.
            NetResource netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplayType.Share,
                RemoteName = _networkName
            };

            var userName = string.IsNullOrEmpty(_credentials.Domain)
                ? _credentials.UserName
                : string.Format("{0}\\{1}", _credentials.Domain, _credentials.UserName);

            // An empty password or user name is passed as null, which WNetAddConnection2 takes as
            // the current logon's default rather than an explicit empty value; flags 0 asks for a
            // connection that is not remembered in the user profile.
            int result = WNetAddConnection2(
                netResource,
                string.IsNullOrEmpty(_credentials.Password) ? null : _credentials.Password,
                string.IsNullOrEmpty(userName) ? null : userName,
                0);

            // Zero means the connection was made.
            if (result == 0)
                return;

            // Carries the Win32 code and text; it becomes the inner exception for credential
            // errors and is thrown as-is for unmapped codes.
            Exception innerException = new Win32Exception(result, "Error connecting to remote share");
            switch (result)
            {
                case (int) ErrorCode.ERROR_ACCESS_DENIED:
                // A bad share name is grouped with the credential errors, so it also surfaces as
                // AuthenticationException.
                case (int) ErrorCode.ERROR_BAD_NET_NAME:
                case (int) ErrorCode.ERROR_INVALID_PASSWORD:
                case (int) ErrorCode.ERROR_LOGON_FAILURE:
                case (int) ErrorCode.ERROR_BAD_USERNAME:
                    throw new AuthenticationException("Unable to login using provided credentials.", innerException);
                case (int) ErrorCode.ERROR_NO_NETWORK:
                case (int) ErrorCode.ERROR_NO_NET_OR_BAD_PATH:
                    // Only the code is kept here, with no inner exception.
                    throw new NetworkInformationException(result);
                default:
                    throw innerException;
            }
        }

        #region IDisposable members    

        /// <summary>
        /// Cancels the connection if Dispose was never called.
        /// </summary>
        ~NetworkShareConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from cancelling the connection a second
            // time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cancels by name with force true, so open files on the share do not block it; the
            // result is not checked, so this also runs quietly when Open never connected.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                WNetCancelConnection2(_networkName, 0, true);
        }

        #endregion
    }
}
