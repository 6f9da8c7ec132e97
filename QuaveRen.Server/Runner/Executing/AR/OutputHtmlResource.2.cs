namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using QuaveRen.Server.Runner.Caching;

    using GrapeCity.QuaveRen.Export.Html;

    /// <summary>Provides methods for managing resources based on stream provider.</summary>
    internal sealed class OutputHtmlResource : IOutputHtml
    {
        /// <summary>Cache stream provider.</summary>
        private readonly ICacheStreamProvider _streamProvider;

        /// <summary>Url template.</summary>
        private readonly string _urlTemplate;

        /// <summary>Cache salt.</summary>
        private readonly string _cacheSalt;

        /// <summary>Name of resource.</summary>
        private readonly string _name;

        /// <summary>Page index.</summary>
        private int _pageIndex;

        /// <summary>Image index.</summary>
        private int _imageIndex;

        /// <summary>List of resources.</summary>
        private readonly List<ResourceInfo> _resources;

        /// <summary>Initializes new instance of <see cref="OutputHtmlResource"/> class.</summary>
        /// <param name="streamProvider">Cache stream provider.</param>
        /// <param name="urlTemplate">Url template.</param>
        /// <param name="cacheSalt">Cache salt.</param>
        /// <param name="name">Name of resource.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="urlTemplate"/> is null or empty.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="cacheSalt"/> is null or empty.</exception>
        public OutputHtmlResource(ICacheStreamProvider streamProvider, string urlTemplate, string cacheSalt, string name)
        {
            if (string.IsNullOrEmpty(urlTemplate))
            {
                throw new ArgumentNullException("urlTemplate");
            }

            if (string.IsNullOrEmpty(cacheSalt))
            {
                throw new ArgumentNullException("cacheSalt");
            }

            this._streamProvider = streamProvider;
            this._urlTemplate = urlTemplate;
            this._cacheSalt = cacheSalt;
            // An empty name falls back to the salt, so resource names are never empty.
            this._name = string.IsNullOrEmpty(name) ? cacheSalt : name;
            this._pageIndex = -1;
            this._imageIndex = -1;
            this._resources = new List<ResourceInfo>();
        }

        /// <summary>Gets list of resources.</summary>
        public IEnumerable<ResourceInfo> Resources
        {
            get { return this._resources; }
        }

        /// <summary>Outputs Html data.</summary>
        /// <param name="info">Information about output.</param>
        /// <returns>Returns URL of resource.</returns>
        public string OutputHtmlData(HtmlOutputInfoArgs info)
        {
            // Both indexes at -1 mean a new export pass (after construction or Finish), so
            // resources from an earlier pass are dropped.
            if (this._pageIndex == -1 && this._imageIndex == -1)
            {
                this._resources.Clear();
            }

            // By default a resource is appended; only the first page is moved to the front.
            int resourceIndex = this._resources.Count;

            string name;
            string mimeType;
            string extension;

            switch (info.OutputKind)
            {
                case HtmlOutputKind.Image:
                    this._imageIndex++;
                    // Images share one counter across PNG and JPEG, so names stay unique. For a
                    // name "r", that gives "r0", "r1".
                    name = this._name + this._imageIndex.ToString();
                    mimeType = "image/png";
                    extension = ".png";
                    break;
                case HtmlOutputKind.ImageJpeg:
                    this._imageIndex++;
                    name = this._name + this._imageIndex.ToString();
                    mimeType = "image/jpeg";
                    extension = ".jpg";
                    break;
                case HtmlOutputKind.Toc:
                    name = this._name + ".toc";
                    mimeType = "text/html";
                    extension = ".html";
                    break;
                case HtmlOutputKind.Frames:
                    name = this._name + ".frame";
                    mimeType = "text/html";
                    extension = ".html";
                    break;
                default:
                    this._pageIndex++;
                    // The first page is inserted at index 0, so Resources[0] is always the main
                    // page even when images were written before it.
                    if (this._pageIndex == 0)
                    {
                        resourceIndex = 0;
                    }

                    // Page 0 takes the bare name and later pages add an index and ".page". For a
                    // name "r", that gives "r", "r1.page", "r2.page".
                    name = this._pageIndex == 0 ? this._name : this._name + this._pageIndex.ToString() + ".page";
                    mimeType = "text/html";
                    extension = ".html";
                    break;
            }

            // The cache key is prefixed with the salt, while the public name and URI use only name
            // plus extension.
            string resourceName = this._cacheSalt + "\\" + name;
            using (Stream output = this._streamProvider.Create(resourceName, mimeType))
            {
                CopyStream(info.OutputStream, output);
            }

            var uri = ResourceUriProvider.Create(this._urlTemplate, name + extension);
            this._resources.Insert(resourceIndex, new ResourceInfo(name + extension, mimeType, uri.ToString(), resourceName));
            return uri.ToString();
        }

        /// <summary>Clears internal fields.</summary>
        public void Finish()
        {
            // Resetting both indexes makes the next OutputHtmlData call start a fresh resource
            // list.
            this._pageIndex = -1;
            this._imageIndex = -1;
        }

        /// <summary>Copies source stream to target.</summary>
        /// <param name="input">The source stream.</param>
        /// <param name="output">The target stream.</param>
        private static void CopyStream(Stream input, Stream output)
        {
            // The input is rewound first because the exporter may leave its position at the end.
            input.Seek(0, SeekOrigin.Begin);

            // if input is MemoryStream,
            // we can directly write it to output...
            if (input is MemoryStream)
            {
                ((MemoryStream)input).WriteTo(output);
                return;
            }

            // The whole input is buffered at once; the cast limits this path to streams under 2
            // GB.
            byte[] buffer = new byte[input.Length];
            input.Read(buffer, 0, (int)input.Length);
            output.Write(buffer, 0, buffer.Length);
        }
    }
}
