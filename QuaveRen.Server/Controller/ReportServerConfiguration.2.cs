/*
 * Holds the server configuration's storage file location as a settable property.
 */
using System.IO;

namespace QuaveRen.Server.Controller
{
	public class ReportServerConfiguration
	{
		public FileInfo StorageFile
		{
			get; set;
		}
	}
}
