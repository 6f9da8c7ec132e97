/*
 * Attaches the installer log that sits in the folder above the website to the diagnostic results.
 * The log is read on a pool thread, and the method waits for that thread before publishing
 * whatever was collected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Diagnostics;


namespace QuaveRen.Server.Management.Hospital
{
	sealed class InstallerFixture
	{
		[DiagnosticTest(Category = Categories.Installer | Categories.RequireParameters, AreParametersRequired = true)]
		public void AttachLogs(string websitePath)
		{
			var items = new SynchronizedCollection<DiagnosticItem>();
			var handles = new List<AutoResetEvent>();
			try
			{
				var handle = new AutoResetEvent(false);
				handles.Add(handle);
				ThreadPool.QueueUserWorkItem(
					eventHandle =>
					{
						// The ".." segment resolves one level up: a websitePath of C:\Sites\App
						// gives C:\Sites\App\..\install.log, which is C:\Sites\install.log.
						var logPath = Path.Combine(websitePath, "..\\install.log");
						try
						{
							// A missing or unreadable log adds no item and no failure, and the
							// handle is still set in finally so the wait below cannot hang.
							if (File.Exists(logPath))
							{
								var attached = File.ReadAllText(logPath);
								items.Add(new DiagnosticTest(DiagnosticTestStatus.Passed, DiagMessage.Create("DiagnosticAttachedLogs"), new Detail(DiagMessage.Create("", attached))));
							}
						}
						catch (IOException)
						{
						}
						catch (System.UnauthorizedAccessException)
						{
						}
						finally
						{
							((AutoResetEvent)eventHandle).Set();
						}
					}, handle);

				if (handles.Count > 0)
					WaitHandle.WaitAll(handles.ToArray());
			}
			finally
			{
				// Populate runs in finally, so items gathered before an exception are still
				// reported.
				DiagAssert.Populate(items);
			}
		}
	}
}
