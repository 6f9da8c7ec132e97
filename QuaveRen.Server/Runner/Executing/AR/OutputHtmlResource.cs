using System;
using System.Collections.Generic;
using System.IO;
using GrapeCity.QuaveRen.Export.Html;
using QuaveRen.Server.Runner.Caching;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	/// <summary>
	/// Outputs the HTML resources to the specified cache stream provider and keeps track of the list to allow consumers to cleanup when done.
	/// </summary>
	internal sealed class OutputHtmlResource : IOutputHtml
	{
		/// <summary>
		/// The cache stream provider to use for storing resources.
		/// </summary>
		private readonly ICacheStreamProvider	_streamProvider;

		/// <summary>
		/// The url template used to create resource urls.
		/// </summary>
		private readonly string	_urlTemplate;

		/// <summary>
		/// The key to prefix urls with to create a valid url (inc. server, runner name, section name, etc.)
		/// </summary>
		private readonly string	_cacheSalt;

		/// <summary>
		/// The name of the report these resources are associated with.
		/// </summary>
		private readonly string _name;

		/// <summary>
		/// The current page index, this is used for naming the pages.
		/// </summary>
		private int	_pageIndex;

		/// <summary>
		/// The current image index, this is used for naming the images.
		/// </summary>
		/// <remarks> Number will conflict with pages, but since this will be used with page indexes, It should not be an issue. </remarks>
		private int	_imageIndex;

		/// <summary>
		/// The resources created by this instance.
		/// </summary>
		private readonly List<ResourceInfo>	_resources;

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="streamProvider">The stream provider to use for caching the output results.</param>
		/// <param name="urlTemplate">The url template used to create resource urls.</param>
		/// <param name="cacheSalt">The salt used to make the cache URLs unique.</param>
		/// <param name="name">The name of the report being executed.</param>
		public OutputHtmlResource( ICacheStreamProvider streamProvider, string urlTemplate, string cacheSalt, string name )
		{
			if ( string.IsNullOrEmpty( urlTemplate ) )
			{
				throw new ArgumentNullException( "urlTemplate" );
			}

			if ( string.IsNullOrEmpty( cacheSalt ) )
			{
				throw new ArgumentNullException( "cacheSalt" );
			}

			_streamProvider	= streamProvider;

			_urlTemplate	= urlTemplate;
			_cacheSalt		= cacheSalt;

			// Without a report name, the salt is used as the base of every resource name.
			_name			= string.IsNullOrEmpty( name ) ? cacheSalt : name;

			// -1 makes the first increment yield 0 and, together with the image index, marks a
			// fresh run that clears the list on the next write.
			_pageIndex		= -1;
			_imageIndex		= -1;

			_resources		= new List<ResourceInfo>();
		}

		/// <summary>
		/// The created resources.
		/// </summary>
		public IEnumerable<ResourceInfo>	Resources { get { return _resources; } }

		/// <summary>
		/// Save the data from the Html export.
		/// </summary>
		/// <param name="info">The html output information from the Html export.</param>
		/// <returns>The URL of the resource just written.</returns>
		public string OutputHtmlData( HtmlOutputInfoArgs info )
		{
			//because of the way we output the data it won't be ready until finish(). We do want to start a new list on a new page index reset after Finish (). 
			if ( _pageIndex == -1 && _imageIndex == -1 )
			{
				_resources.Clear();
			}

			// Every other resource is appended in write order.
			int		index			= _resources.Count;

			string	resourceName;
			string	resourceMimeType;
			string	resourceExtension;

			switch ( info.OutputKind )
			{
				case HtmlOutputKind.ImagePng:
					_imageIndex++;

					resourceName		= _name + _imageIndex;
					resourceMimeType	= "image/png";
					resourceExtension	= ".png";
					break;

				case HtmlOutputKind.ImageJpg:
					_imageIndex++;

					resourceName		= _name + _imageIndex;
					resourceMimeType	= "image/jpeg";
					resourceExtension	= ".jpg";
					break;

				case HtmlOutputKind.HtmlToc:
					resourceName		= _name + ".toc";
					resourceMimeType	= "text/html";
					resourceExtension	= ".html";
					break;

				case HtmlOutputKind.HtmlFrame:
					resourceName		= _name + ".frame";
					resourceMimeType	= "text/html";
					resourceExtension	= ".html";
					break;

				default:
					_pageIndex++;

					// Hack to start the resource index at zero, due to the fact that we have to use the same index for the pages
					// when we get restarted, this is the first file we issue so we can subtly modify the index.
					if ( _pageIndex == 0 )
					{
						// The first page is inserted at the front, so the main page is always the
						// first resource even when images were written before it. Example: images
						// Sales0.png and Sales1.png stored first, then the page goes to position
						// 0, giving Sales.html, Sales0.png, Sales1.png.
						index = 0;
					}

					// The first page takes the bare report name and later pages get a numbered
					// ".page" suffix, e.g. "Sales.html", then "Sales1.page.html" and
					// "Sales2.page.html".
					resourceName		= ( _pageIndex > 0 ? _name + _pageIndex + ".page" : _name );
					resourceMimeType	= "text/html";
					resourceExtension	= ".html";
					break;
			}

			// The cache key leaves out the extension, while the name and URL include it.
			string key = _cacheSalt +"\\" + resourceName;
			using ( var stream = _streamProvider.Create( key, resourceMimeType ) )
			{
				CopyStream( info.OutputStream, stream );
			}

			var resourceUriStr = ResourceUriProvider.Create( _urlTemplate, resourceName + resourceExtension ).ToString();

			_resources.Insert
			(
				index,
					new ResourceInfo
					(
						name:			resourceName + resourceExtension,
						mimeType:		resourceMimeType,
						uri:			resourceUriStr,
						cacheId:		key
					)
			);

			return resourceUriStr;
		}

		/// <summary>
		/// Finalize the output during the FinalPass.
		/// </summary>
		public void Finish()
		{
			// After this the next write clears the list and restarts naming, so a rerun reuses the
			// same cache keys.
			_pageIndex = -1;
			_imageIndex = -1;
		}

		/// <summary>
		/// Copy the input stream to the specified output stream.
		/// </summary>
		/// <param name="input">The input stream.</param>
		/// <param name="output">The output stream.</param>
		private static void CopyStream( Stream input, Stream output )
		{
			// Copies from the start whatever the stream's current position.
			input.Seek( 0, SeekOrigin.Begin );

			// WriteTo copies the whole memory buffer straight into the cache stream.
			if ( input is MemoryStream )
			{
				( input as MemoryStream ).WriteTo( output );
			}
			else
			{
				// Other streams are read into one buffer the size of the stream.
				byte[] buffer = new byte[ input.Length ];
				input.Read( buffer, 0, (int)input.Length );
				output.Write( buffer, 0, buffer.Length );
			}
		}
	}
}
