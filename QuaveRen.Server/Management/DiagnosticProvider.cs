/*
 * Runs a diagnostic check in the background and serves its result from the ASP.NET cache. The
 * static constructor builds one shared diagnostic service from a fixed list of fixture types plus
 * one type resolved by name. GetDiagnosticResult returns the cached result, or, when there is none
 * and no run is pending, queues DiagnosticWork on the thread pool and returns null until that run
 * has stored its result. DiagnosticWork caches the result for one minute and clears the pending
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using QuaveRen.Server.Management.Hospital;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Management
{
	class DiagnosticProvider
	{
		const string DiagnosticResultKey = "diagnostic-result";

		static bool _isWorking;
		static readonly DiagnosticService _diagnosticsService;

		static DiagnosticProvider()
		{
			var types = new List<Type>()
			{
				typeof(EnvironmentLab),
				typeof(CrossDomainFixture),
				typeof(SiteFixture),
				typeof(SmtpFixture),
				typeof(ServiceFixture),
				typeof(InstallerFixture)
			};
	
			try
			{
				// The type is looked up by assembly-qualified name, and any exception from the
				// lookup is swallowed so the service is still built from the fixed list.
				types.Add(Type.GetType("QuaveRen.Server.ReportServices.DesignerFixture, QuaveRen.Server"));
			}
			catch
			{ }

			_diagnosticsService = new DiagnosticService(new ConfigurationProvider(types.ToArray()));
		}

		static Cache Instance
		{
			get { return HttpRuntime.Cache; }
		}

		public static DiagnosticResult GetDiagnosticResult()
		{
			object result = Instance.Get(DiagnosticResultKey);
			// The `as` cast returns null if the cached entry is of another type.
			if (result != null)
				return result as DiagnosticResult;
			
			// A run is already queued, so the caller gets null and has to ask again later.
			if (_isWorking)
				return null;

			_isWorking = true;

			// GetParameters runs here on the request thread because it reads HttpContext.Current,
			// which the pool thread does not have.
			ThreadPool.QueueUserWorkItem(DiagnosticWork, GetParameters());

			return null;
		}
		
		static void DiagnosticWork(object o)
		{
			try
			{
				// The entry has a one-minute absolute expiry and no sliding expiry, so the first
				// call after it expires starts a fresh run.
				Instance.Insert(
					DiagnosticResultKey,
					_diagnosticsService.Diagnose(null, o as IDictionary<string, string>),
					null,
					DateTime.Now.AddMinutes(1),
					TimeSpan.Zero,
					CacheItemPriority.Normal,
					null);
			}
			catch (Exception)
			{
				// A failed run caches nothing, so the next call starts a new one.
			}
			finally
			{
				// The flag is cleared whether the run succeeded or threw.
				_isWorking = false;

			}
		}
	
		static IDictionary<string, string> GetParameters()
		{
			var parameters = new Dictionary<string, string>();

			string currentUserEmail;
			try
			{
				MembershipUser currentUser = Membership.GetUser();
				currentUserEmail = (currentUser != null) ? currentUser.Email : null;
			}
			catch
			{
				// A failed membership lookup gives an empty string, while having no signed-in user
				// gives null.
				currentUserEmail = string.Empty;
			}

			parameters.Add("authToken", Management.AuthImpl.GetAdminToken());
			parameters.Add("currentUserEmail", currentUserEmail);
			parameters.Add("websitePath", HttpContext.Current.Server.MapPath("~"));
			parameters.Add("currentUrl", HttpContext.Current.Request.Url.ToString());
			parameters.Add("applicationPath", HttpContext.Current.Request.ApplicationPath);
			parameters.Add("logDirectory", Settings.LogsDirectory.FullName);

			var builder = new UriBuilder(HttpContext.Current.Request.Url);
			builder.Path = HttpContext.Current.Request.ApplicationPath;
			parameters.Add("websiteUrl", builder.ToString());

			return parameters;
		}
	}
}
