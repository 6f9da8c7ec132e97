/*
 * Checks a deployed website in two ways. It tests whether the designer service WSDL can be
 * downloaded from the site URL. It also tests whether each assembly listed in an embedded text
 * resource exists in the bin folder with the expected full name.
 */
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Management.Resources;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;

namespace QuaveRen.Server.Management.Hospital
{
	class SiteFixture
	{
		[DiagnosticTest(Category = Categories.Website | Categories.RequireParameters, AreParametersRequired = true)]
		public void DoDesignerServiceAccessibilityValidation(string websiteUrl)
		{
			try
			{
				var client = new WebClient();
				client.DownloadData(websiteUrl.TrimEnd('/') + "/DesignerService.svc?wsdl");
				DiagAssert.Information(DiagMessage.Create("DesignerServiceAccessible"), DiagMessage.Create(string.Empty));
			}
			catch (Exception)
			{
				// Any download error, of whatever kind, is reported as a warning rather than a
				// failure.
				DiagAssert.Warning(DiagMessage.Create("DesignerServiceNotAccessible"), DiagMessage.Create("DesignerServiceNotAccessibleInfo"));
			}
		}

		[DiagnosticTest(Category = Categories.Website)]
		public void DoBinFolderValidation()
		{
			using (var reader = new StringReader(TextFiles.SiteBinList))
			{
				var binPath = HttpRuntime.BinDirectory;
				var assemblyName = reader.ReadLine();
				// The list holds one assembly display name per line, and reading stops at the end
				// or at the first empty line.
				while (!string.IsNullOrEmpty(assemblyName))
				{
					var expected = new AssemblyName(assemblyName);
					var file = new FileInfo(Path.Combine(binPath, expected.Name + ".dll"));
					// The empty catch below keeps an exception on one assembly from stopping the
					// scan of the rest.
					try
					{
						using (DiagAssert.Record(DiagMessage.Create("AssemblyValid", expected.Name, expected.Version), DiagMessage.Create("AssemblyValidInfo")))
						{
							DiagAssert.RecordThat(file.Exists, DiagMessage.Create("AssemblyNotExist", expected.Name, file.FullName), DiagMessage.Create("AssemblyNotExistInfo"));

							AssemblyName actualName = null;
							// GetAssemblyName reads the identity from the file without loading it
							// into the current domain.
							DiagAssert.RecordThat(() => actualName = AssemblyName.GetAssemblyName(file.FullName), DiagMessage.Create("AssemblyNotLoadable", expected.Name, file.FullName), DiagMessage.Create("AssemblyNotLoadableInfo"));

                            // Full names also compare version, culture and public key token, so a
                            // different build of the same assembly is reported.
                            DiagAssert.RecordThat(expected.FullName == actualName.FullName, DiagMessage.Create("AssemblyDiffer", expected.FullName, actualName.FullName, file.FullName), DiagMessage.Create("AssemblyDifferInfo"));
                        }
					}
					catch
					{
					}
					assemblyName = reader.ReadLine();
				}
			}
		}
	}
}
