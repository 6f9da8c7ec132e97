/*
 * Options for downloading a document; ResolveNames is false by default.
 */
using System;

namespace QuaveRen.Server.Storage
{
    [Serializable]
    public struct DownloadOptions
    {
        public bool ResolveNames;
    }
}
