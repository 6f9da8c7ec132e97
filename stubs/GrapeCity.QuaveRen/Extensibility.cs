// Stand-in for the report engine (not the engine): resource location (shared data sources and
// other resources a report refers to) and the stream providers renderers write to.
using System;
using System.Collections.Generic;
using System.IO;

namespace GrapeCity.QuaveRen.Extensibility
{
    public sealed class ResourceInfo
    {
        public ResourceInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class Resource
    {
        public Resource(Stream stream) : this(stream, null)
        {
        }

        public Resource(Stream stream, Uri parentUri)
        {
            Stream = stream;
            ParentUri = parentUri;
        }

        public Stream Stream { get; }
        public Uri ParentUri { get; }
    }

    public abstract class ResourceLocator
    {
        public Uri BaseUri { get; set; }

        /// <summary>Services for data providers, such as an IDataSourceConnectionContext.</summary>
        public IServiceProvider ServiceProvider { get; set; }

        public abstract Resource GetResource(ResourceInfo resourceInfo);
    }

    /// <summary>The default locator: files, relative to BaseUri or the current directory.</summary>
    internal sealed class FileResourceLocator : ResourceLocator
    {
        public override Resource GetResource(ResourceInfo resourceInfo)
        {
            var baseUri = BaseUri ?? new Uri(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar);
            var uri = new Uri(baseUri, resourceInfo.Name);
            return uri.IsFile && File.Exists(uri.LocalPath)
                ? new Resource(File.OpenRead(uri.LocalPath), uri)
                : new Resource(null, uri);
        }
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Rendering.IO
{
    /// <summary>Where a renderer writes its primary output and any secondary streams.</summary>
    public abstract class StreamProvider
    {
        public abstract StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension);
        public abstract StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension);
        public abstract StreamInfo GetPrimaryStream();
        public abstract StreamInfo[] GetSecondaryStreams();
    }

    public abstract class StreamInfo
    {
        protected StreamInfo(Uri uri, string mimeType)
        {
            Uri = uri;
            MimeType = mimeType;
        }

        public Uri Uri { get; }
        public string MimeType { get; }

        public abstract Stream OpenStream();
    }
}

namespace GrapeCity.QuaveRen.Rendering.IO
{
    using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

    /// <summary>Keeps every stream in memory.</summary>
    public sealed class MemoryStreamProvider : StreamProvider
    {
        private StreamInfo _primary;
        private readonly List<StreamInfo> _secondary = new List<StreamInfo>();

        public override StreamInfo CreatePrimaryStream(string mimeType, string suggestedFileExtension) =>
            _primary = new MemoryStreamInfo("primary" + Extension(suggestedFileExtension), mimeType);

        public override StreamInfo CreateSecondaryStream(string relativeName, string mimeType, string suggestedFileExtension)
        {
            var info = new MemoryStreamInfo(relativeName + Extension(suggestedFileExtension), mimeType);
            _secondary.Add(info);
            return info;
        }

        public override StreamInfo GetPrimaryStream() => _primary;

        public override StreamInfo[] GetSecondaryStreams() => _secondary.ToArray();

        private static string Extension(string extension) =>
            string.IsNullOrEmpty(extension) || extension.StartsWith(".") ? extension : "." + extension;

        private sealed class MemoryStreamInfo : StreamInfo
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public MemoryStreamInfo(string name, string mimeType) : base(new Uri(name, UriKind.Relative), mimeType)
            {
            }

            public override Stream OpenStream()
            {
                _stream.Position = 0;
                return _stream;
            }
        }
    }
}
