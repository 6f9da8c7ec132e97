/*
 * A disposable source that creates a stream for a given id and MIME type.
 */
using System;
using System.IO;

namespace QuaveRen.Server.Runner.Caching
{
    internal interface ICacheStreamProvider : IDisposable
    {
        Stream Create(string id, string mimeType);
    }
}
