using System;
using Microsoft.Win32;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    /// <summary>
    /// Defines methods used to manipulate the values and subkeys associated with the registry key.
    /// </summary>
    internal interface IRegistryStorage
    {
        /// <summary>
        /// Retrieves the value associated with the specified name. 
        /// Attempts to create the registry key if not exists and set a default value of null, then the null value is returned.
        /// </summary>
        /// <param name="root">The registry to open.</param>
        /// <param name="key">The name or path of the subkey to open.</param>
        /// <param name="valueName">The name of the name/value pair.</param>
        /// <returns>Null if the name/value pair does not exist. Otherwise, the value associated with name.</returns>
        object GetValue(RegistryRoot root, string key, string valueName);

        /// <summary>
        /// Attempts to create the specified registry key and creates a new registry value with the specified data and value kind. 
        /// If an unrecognized data or kind is supplied, the data is converted to System.String before being stored.
        /// </summary>
        /// <param name="root">The registry to open.</param>
        /// <param name="key">The name or path of the registry key to open or create if it does not exist.</param>
        /// <param name="valueName">The name of the name/value pair.</param>
        /// <param name="value">The value to be stored.</param>
        /// <param name="valueKind">The type of registry value to be stored.</param>
        void SetValue(RegistryRoot root, string key, string valueName, object value, RegistryValueKind valueKind);

        /// <summary>
        /// Performs a case-insensitive search to determine whether a key exists using the specified file system path.
        /// </summary>
        /// <param name="root">The registry to open.</param>
        /// <param name="key">The name or path of the subkey to open. The key cannot be deleted if it has subkeys.</param>
        /// <returns>True if the key exists otherwise false.</returns>
        bool KeyExists(RegistryRoot root, string key);
    }

    /// <summary>
    /// Enumerates available base registry keys.
    /// </summary>
    internal enum RegistryRoot
    {
        /// <summary>
        /// Classes root.
        /// </summary>
        ClassesRoot,
        /// <summary>
        /// Local machine.
        /// </summary>
        LocalMachine,
        /// <summary>
        /// Current user.
        /// </summary>
        CurrentUser,
    }
}
