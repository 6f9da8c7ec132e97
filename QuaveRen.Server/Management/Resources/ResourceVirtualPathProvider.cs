/*
 * Serves manifest resources embedded in assemblies under virtual paths of the form
 * ~/Resource/{assembly}/{resource}, registering itself with ASP.NET the first time such a path is
 * built. Any other path goes to the base provider. In .ascx resources, %key% tokens are replaced
 * with localized strings when the file is opened. Their file hash includes the current cultures,
 * so each culture gets its own compiled result.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace QuaveRen.Server.Management.Resources
{
	internal sealed class ResourceVirtualPathProvider : VirtualPathProvider
	{
		private readonly IResourceManager _manager;

		/// <summary>
		/// NoInlining keeps this method in the call stack, so GetCallingAssembly reports the
		/// caller's assembly, whose name goes into the path.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetVirtualPath(string resource, IResourceManager manager)
		{
			return GetVirtualPath(Assembly.GetCallingAssembly(), resource, manager);
		}

		private static string GetVirtualPath(Assembly resourceAssembly, string resource, IResourceManager manager)
		{
			RegisterVirtualPathProvider(manager);
			var assemblyName = resourceAssembly.GetName();
			// A resource "Foo.ascx" in assembly QuaveRen.Server gives
			// ~/Resource/QuaveRen.Server/Foo.ascx.
			return string.Format("~/Resource/{0}/{1}", assemblyName.Name, resource);
		}

		private static void RegisterVirtualPathProvider(IResourceManager manager)
		{
			// Registration happens once: if the current top provider is already this type, nothing
			// is added.
			if (HostingEnvironment.VirtualPathProvider is ResourceVirtualPathProvider)
				return;

			var provider = new ResourceVirtualPathProvider(manager);
			HostingEnvironment.RegisterVirtualPathProvider(provider);

			// For .NET 2.0, HostingEnvironment.RegisterVirtualPathProvider() restarts your
			// application, so no need to continue.
			if (HostingEnvironment.VirtualPathProvider is ResourceVirtualPathProvider)
				return;

			// For .NET 3.5 SP1 you must do the following to avoid restarts.
			MethodInfo registerMethod = typeof(HostingEnvironment).GetMethod(
					"RegisterVirtualPathProviderInternal",
					BindingFlags.NonPublic | BindingFlags.Static);
			// When the internal method is missing, nothing more is done; an exception from it is
			// only traced.
			if (registerMethod != null)
			{
				try
				{
					registerMethod.Invoke(null, new object[] { provider });
				}
				catch (Exception ex)
				{
					Trace.TraceError("QuaveRen.Server.Global: Unable to register virtual path provider. {0}", ex);
				}
			}
		}

		public ResourceVirtualPathProvider(IResourceManager manager)
		{
			if (manager == null)
				throw new ArgumentNullException("manager");
			_manager = manager;
		}

		public override bool FileExists(string virtualPath)
		{
			return IsResourcePath(virtualPath) || base.FileExists(virtualPath);
		}

		public override VirtualFile GetFile(string virtualPath)
		{
			if (!IsResourcePath(virtualPath))
			{
				return base.GetFile(virtualPath);
			}

			return new ResourceVirtualFile(virtualPath, _manager);
		}

		public override CacheDependency GetCacheDependency(
				string virtualPath,
				IEnumerable virtualPathDependencies,
				DateTime utcStart)
		{
			if (!IsResourcePath(virtualPath))
			{
				return base.GetCacheDependency(
						virtualPath, virtualPathDependencies, utcStart);
			}
			// Resource paths get no cache dependency, so nothing on disk invalidates them.
			return null;
		}

		public override string GetFileHash(
				string virtualPath,
				IEnumerable virtualPathDependencies)
		{
			if (IsResourcePath(virtualPath) && IsLocalizable(virtualPath))
			{
				// For ~/Resource/X/Foo.ascx under cultures en-US and fr-FR, this gives
				// ~/Resource/X/Foo.ascx.en-US.fr-FR.
				return string.Format("{0}.{1}.{2}", virtualPath, Thread.CurrentThread.CurrentCulture.Name, Thread.CurrentThread.CurrentUICulture.Name);
			}
			return base.GetFileHash(virtualPath, virtualPathDependencies);
		}

		private static bool IsResourcePath(string virtualPath)
		{
			string checkPath = VirtualPathUtility.ToAppRelative(virtualPath);
			return checkPath.StartsWith("~/Resource/", StringComparison.InvariantCultureIgnoreCase);
		}

		private static bool IsLocalizable(string virtualPath)
		{
			// The comparison is case-sensitive, so only a lowercase .ascx extension counts as
			// localizable.
			switch (Path.GetExtension(virtualPath))
			{
				case ".ascx":
					return true;
			}
			return false;
		}

		private class ResourceVirtualFile : VirtualFile
		{
			private readonly IResourceManager _manager;

			public ResourceVirtualFile(string virtualPath, IResourceManager manager)
					: base(virtualPath)
			{
				if (manager == null)
					throw new ArgumentNullException("manager");
				_manager = manager;
			}

			public override Stream Open()
			{
				string path = VirtualPathUtility.ToAppRelative(VirtualPath);
				// ~/Resource/QuaveRen.Server/Foo.ascx splits into "~", "Resource",
				// "QuaveRen.Server" and "Foo.ascx", so parts[2] names the assembly and parts[3]
				// the resource.
				string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 4)
				{
					throw new InvalidOperationException("The virtual path is incorrect.");
				}

				Assembly assembly = Assembly.Load(parts[2]);
				Stream stream = assembly.GetManifestResourceStream(parts[3]);
				// ProcessTokens returns null for a missing resource, so the null check below still
				// catches it.
				if (IsLocalizable(VirtualPath))
				{
					stream = stream.ProcessTokens(_manager);
				}
				if (stream == null)
				{
					throw new InvalidOperationException("The specified resource does not exist.");
				}
				return stream;
			}
		}
	}
}
