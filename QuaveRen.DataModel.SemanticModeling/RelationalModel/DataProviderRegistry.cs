/*
 * Discovers data provider plug-ins on first use and keeps them in one name-keyed table shared by
 * the whole process. The first read of the table takes a lock, resolves the plug-in folder from
 * configuration, and hooks an assembly resolver for that folder. It then scans each DLL there for
 * concrete factory types with a parameterless constructor, and creates and registers one instance
 * of each under its upper-cased name. Later lookups read the finished table without locking, and
 * callers get either a single factory or a copy of the table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel
{
  public static class DataProviderRegistry
  {
    private const string DefaultProvidersPath = @"..\\DataProviders";

    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Volatile so the unlocked null check in the getter sees only a fully built table. It stays
    /// null until initialization finishes; if initialization throws, it stays null and the next
    /// access runs initialization again.
    /// </summary>
    private static volatile Dictionary<string, DataProviderFactory> _registeredFactories;
    private static Dictionary<string, DataProviderFactory> RegisteredFactories
    {
      get
      {
        // Double-checked: the outer test skips the lock once loading is done, and the inner test
        // stops a thread that waited on the lock from loading a second time.
        if (_registeredFactories == null)
        {
          lock (SyncRoot)
          {
            if (_registeredFactories == null)
            {
              InitRegisteredFactories();
            }
          }
        }

        return _registeredFactories;
      }
    }


    private static void InitRegisteredFactories()
    {
      // Filled here and published only when complete, so a thread that skips the lock never
      // finds it half filled.
      var factories = new Dictionary<string, DataProviderFactory>();

      var path = GetProvidersLocation();

      // The resolver is attached before any plug-in is scanned, because reading a plug-in's types
      // can require its dependencies, which the runtime then asks this handler for.
      AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
      {
        var assemblyToResolve = new AssemblyName(args.Name);

        // Requests for this library's own assemblies are answered from what is already loaded,
        // never from the plug-in folder.
        if (assemblyToResolve.Name.StartsWith("QuaveRen.DataModel.SemanticModeling", StringComparison.InvariantCulture))
        {

          #region Resolve assemblies in the same process

          // A full display name splits on commas into name, version, culture and key, so the third
          // part is the culture entry; a satellite resource assembly is refused unless that entry
          // is neutral.
          var parts = args.Name.Split(',');
          var moduleName = parts[0];
          var resourceName = parts[2];

          if (moduleName.EndsWith(".resources", StringComparison.InvariantCultureIgnoreCase) &&
              !resourceName.EndsWith("neutral", StringComparison.InvariantCultureIgnoreCase))
          {
            Trace(TraceLevel.Error, string.Format("Cannot resolve '{0}' resources for assembly {1}", resourceName,
                                                  "QuaveRen.DataModel.SemanticModeling"));
            return null;
          }

          var modelVersion = assemblyToResolve.Version;

          if (modelVersion.Major == 1 && modelVersion.Minor == 0 && modelVersion.Revision == 651)
          {
            return null;
          }
          var modelAssembly = AppDomain.CurrentDomain.GetAssemblies()
              .FirstOrDefault(assembly => assembly.FullName.StartsWith("QuaveRen.DataModel.SemanticModeling", StringComparison.InvariantCultureIgnoreCase));

          if (modelAssembly == null)
          {
            return null;
          }

          var existingModelVersion = modelAssembly.GetName().Version;

          // Matches when the major versions are equal and the loaded minor version is at least the
          // requested one. With 2.5 loaded, a request for 2.3 returns it, while a request for 2.6
          // or 3.0 gets null.
          if (modelVersion.Major == existingModelVersion.Major && modelVersion.Minor <= existingModelVersion.Minor)
          {
            return modelAssembly;
          }
          return null;
          #endregion
        }



        // Any other assembly is looked for as its simple name plus .dll in the plug-in folder, so
        // a request for Foo, Version=1.2 probes Foo.dll there.
        string assemblyPath = Path.Combine(path, assemblyToResolve.Name + ".dll");
        if (File.Exists(assemblyPath))
        {
          Assembly assembly = null;
          try
          {
            assembly = Assembly.LoadFile(assemblyPath);
          }
          catch (Exception exception)
          {
            // A load failure is only traced; the null result then makes the runtime report the
            // assembly as not found.
            Trace(TraceLevel.Error, exception);
          }
          if (assembly == null)
          {
            return null;
          }

          // A file with the right name, culture and key is taken when its version is the one asked
          // for or newer, as a binding redirect would pick it: the plug-ins' packages share this
          // folder and ask for each other's libraries in older versions. Any other file is refused.
          var foundName = assembly.GetName();
          if (!string.Equals(foundName.CultureName, assemblyToResolve.CultureName, StringComparison.InvariantCultureIgnoreCase)
              || !(foundName.GetPublicKeyToken() ?? new byte[0]).SequenceEqual(assemblyToResolve.GetPublicKeyToken() ?? new byte[0])
              || (assemblyToResolve.Version != null && foundName.Version < assemblyToResolve.Version))
          {
            return null;
          }
          return assembly;
        }

        Trace(TraceLevel.Error, string.Format("Cannot find assembly {0} in the path {1}.",assemblyToResolve.Name, assemblyPath));
        return null;
      };

      // Scanning fills the local table, and only then is it published to the field, which is the
      // point where readers stop taking the lock.
      LoadFoundDataProviders(path, factories);
      _registeredFactories = factories;
    }

    /// <summary>
    /// Gets the factory.
    /// </summary>
    /// <param name="dataProviderName">Name of the data provider.</param>
    /// <returns></returns>
    /// <exception cref="System.Exception">Factory with provided name is not registered!</exception>
    public static DataProviderFactory GetFactory(string dataProviderName)
    {
      // Lookup uses the upper-cased name, so "mydb" finds a factory whose Name is "MyDb". ToUpper
      // on a null name throws before the lookup, and an unknown name throws a plain Exception.
      if (!RegisteredFactories.Keys.Contains(dataProviderName.ToUpper()))
      {
        throw new Exception("Factory with provided name is not registered!");
      }

      return RegisteredFactories[dataProviderName.ToUpper()];
    }

    /// <summary>
    /// Gets a dictionary of data provider factories.
    /// </summary>
    /// <returns>
    /// Dictionary where every factory is stored under the upper-cased name of that factory.
    /// </returns>
    public static IDictionary<string, DataProviderFactory> GetRegisteredProviderFactories()
    {
      // Returns a copy, so callers can change it without touching the shared table.
      return new Dictionary<string, DataProviderFactory>(RegisteredFactories);
    }

    /// <summary>
    /// Registers the database provider factory.
    /// </summary>
    /// <param name="dataProviderName">Name of the data provider.</param>
    /// <param name="factory">The factory.</param>
    /// <exception cref="System.ArgumentNullException">
    /// dataProviderName
    /// or
    /// factory
    /// </exception>
    private static void Register(Dictionary<string, DataProviderFactory> factories, string dataProviderName, DataProviderFactory factory)
    {
      if (string.IsNullOrEmpty(dataProviderName))
      {
        throw new ArgumentNullException("dataProviderName");
      }

      if (factory == null)
      {
        throw new ArgumentNullException("factory");
      }

      string key = dataProviderName.ToUpper();

      // A second factory with the same upper-cased name replaces the first, so the last type
      // scanned wins.
      if (factories.Keys.Contains(key))
      {
        factories[key] = factory;
      }
      else
      {
        factories.Add(key, factory);
      }
    }

    #region Helper Methods

    private static void Trace(TraceLevel level, string message)
    {
      // Only Info and Error are routed; any other level is dropped without output.
      var actions = new Dictionary<TraceLevel, Action<string>>
      {
        {TraceLevel.Info, DiagContext.Engine.TraceInformation},
        {TraceLevel.Error, DiagContext.Engine.TraceError}
      };

      if (actions.ContainsKey(level))
      {
        actions[level](message);
      }
    }

    private static void Trace(TraceLevel level, Exception exception)
    {
      Trace(level, exception.ToString());
    }

    #endregion // Helper Methods

    #region Local functions

    private static string AssemblyDirectory
    {
      get
      {
        // CodeBase is a file URI, so its escaped path is unescaped; this lets folders with spaces
        // or other escaped characters resolve.
        string codeBase = Assembly.GetAssembly(typeof(DataProviderRegistry)).CodeBase;
        var uri = new UriBuilder(codeBase);
        string path = Uri.UnescapeDataString(uri.Path);
        return Path.GetDirectoryName(path);
      }
    }

    private static string GetProvidersLocation()
    {
      string path = DataProvidersSettings.GetLocationPath();

      if (string.IsNullOrEmpty(path))
      {
        Trace(TraceLevel.Info, string.Format("Cannot locate 'CustomSettings->DataProvidersSettings->Location' setting in .config file, defaulting to relative path '{0}'", DefaultProvidersPath));
        path = Path.Combine(AssemblyDirectory, DefaultProvidersPath);
      }

      // Backslashes of Windows-style settings become the platform's separator (e.g. '/' on Linux).
      path = path.Replace('\\', Path.DirectorySeparatorChar);
      // A relative setting is resolved against the folder that holds this assembly, not the
      // process's working directory.
      if (!Path.IsPathRooted(path))
      {
        path = Path.Combine(AssemblyDirectory, path);
      }
      return path;
    }


    private static void LoadFoundDataProviders(string path, Dictionary<string, DataProviderFactory> factories)
    {
      // Each stage is wrapped by OnError, which traces an exception thrown while enumerating and
      // then asks the upstream enumerator for its next item; whether later files or types still
      // arrive depends on that enumerator. Directory.GetFiles runs before any wrapper, so a
      // missing folder throws out of initialization.
      var dataProviderTypes = Directory.GetFiles(path)
                                    .OnError(exception => Trace(TraceLevel.Error, exception))
                                    .Where(p => ".dll".Equals(Path.GetExtension(p), StringComparison.OrdinalIgnoreCase))

                                    .OnError(exception => Trace(TraceLevel.Error, exception))

                                    .Select(Assembly.LoadFile)
                                    .OnError(exception => Trace(TraceLevel.Error, exception))
                                    .SelectMany(assembly =>
                                    {
                                      try
                                      {
                                        // An assembly whose types cannot all be loaded adds no
                                        // types at all, rather than stopping the scan.
                                        return assembly.GetTypes();
                                      }
                                      catch
                                      {
                                        return new Type[] { };
                                      }
                                    })
                                    .Where(type => typeof(DataProviderFactory).IsAssignableFrom(type)
                                        && !type.IsAbstract
                                        && type.GetConstructor(Type.EmptyTypes) != null)
                                     .OnError(exception => Trace(TraceLevel.Error, exception))
                                    .ToList();

      // Each concrete factory type with a parameterless constructor yields one instance. An
      // exception from its constructor, or a null or empty Name, ends initialization.
      foreach (var providerType in dataProviderTypes)
      {
        var factory = (DataProviderFactory)Activator.CreateInstance(providerType);
        Register(factories, factory.Name, factory);
      }
    }

    #endregion // Local functions
  }
}
