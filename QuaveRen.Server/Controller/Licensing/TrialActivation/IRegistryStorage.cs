/*
 * Windows registry access addressed by a root-hive enum plus a key path: named values are read and
 * written, with the value kind given on write, and key existence can be tested.
 */
using Microsoft.Win32;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal enum RegistryRoot
    {
        ClassesRoot,

        LocalMachine,

        CurrentUser
    }

    internal interface IRegistryStorage
    {
        object GetValue(RegistryRoot root, string key, string valueName);

        void SetValue(RegistryRoot root, string key, string valueName, object value, RegistryValueKind valueKind);

        bool KeyExists(RegistryRoot root, string key);
    }
}
