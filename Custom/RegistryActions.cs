/*
 * Moves one installer property's value through a value under HKEY_LOCAL_MACHINE so it can be read
 * back later. PushPropertyToRegistry writes the property's current value there, and
 * PopPropertyFromRegistry reads it, deletes the stored value and assigns it back to the property.
 * Both parse CustomActionData as "path;name", log what they do, and turn any exception into
 * NotExecuted.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;

namespace Custom
{
	public class RegistryActions
	{
		[CustomAction]
		public static ActionResult PushPropertyToRegistry(Session session)
		{
			try
			{
				string customActionData = session["CustomActionData"];
				// The expected form is "keyPath;PropertyName"; only the first two parts are used,
				// and fewer than two makes the indexing throw, which is caught below as
				// NotExecuted.
				string[] customActionArgs = customActionData.Split(';');
				string regPath = customActionArgs[0];
				string propertyName = customActionArgs[1];

				session.Log("PutPropertyToRegistry: session[{0}] = '{1}'", propertyName, session[propertyName]);
				// The key is opened writable or created if missing, so the first push needs no
				// existing key.
				PutToRegistry(regPath, propertyName, session[propertyName]);
				return ActionResult.Success;
			}
			catch(Exception ex)
			{
				session.Log("Failed to PutPropertyToRegistry : {0}{1}", Environment.NewLine, ex.ToString());
				return ActionResult.NotExecuted;
			}
		}

		[CustomAction]
		public static ActionResult PopPropertyFromRegistry(Session session)
		{
			try
			{
				// An immediate action: it sets a session property, which a deferred one cannot. The
				// key path and property name arrive packed as "path;name"; fewer than two parts
				// throws and the action reports NotExecuted.
				string customActionData = session["CustomActionData"];
				string[] customActionArgs = customActionData.Split(';');
				string regPath = customActionArgs[0];
				string propertyName = customActionArgs[1];

				session.Log("BEFORE GetPropertyFromRegistry: session[{0}] = '{1}'", propertyName, session[propertyName]);
				string regValue = GetFromRegistry(regPath, propertyName);
				// The stored value is deleted right after it is read, so a second pop of the same
				// name finds nothing and ends in NotExecuted.
				RemoveFromRegistry(regPath, propertyName);
				session[propertyName] = regValue;
				session.Log("After GetPropertyFromRegistry: session[{0}] = '{1}'", propertyName, session[propertyName]);
				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				session.Log("Failed to PutPropertyToRegistry : {0}{1}", Environment.NewLine, ex.ToString());
				return ActionResult.NotExecuted;
			}
		}

		private static string GetFromRegistry(string path, string name)
		{
			RegistryKey productRegistryOfX64 = Registry.LocalMachine.OpenSubKey(path);
			if (productRegistryOfX64 == null)
				throw new Exception("Could not find such path");
			// A missing value makes GetValue return null and ToString throw, so callers get an
			// exception rather than an empty string.
			return productRegistryOfX64.GetValue(name).ToString();
		}

		private static void PutToRegistry(string path, string name, string value)
		{
			RegistryKey productRegistryOfX64 = Registry.LocalMachine.OpenSubKey(path, true) ??
					Registry.LocalMachine.CreateSubKey(path);
			productRegistryOfX64.SetValue(name, value);
		}

		private static void RemoveFromRegistry(string path, string name)
		{
			RegistryKey productRegistryOfX64 = Registry.LocalMachine.OpenSubKey(path, true) ??
					   Registry.LocalMachine.CreateSubKey(path);
			if(productRegistryOfX64 == null)
				return;
			// Passing false means an absent value is not treated as an error.
			productRegistryOfX64.DeleteValue(name, false);
		}
	}
}
