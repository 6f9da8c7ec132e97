using System;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// Lazily created shared instances.
	/// </summary>
	internal static class Interlocked
	{
		/// <summary>
		/// Returns the instance in the field, creating it on first use; when two threads create
		/// one at once, the first stored wins and both get it.
		/// </summary>
		public static T Singleton<T>(ref T field, Func<T> create) where T : class
		{
			var value = System.Threading.Volatile.Read(ref field);
			if (value != null)
				return value;
			System.Threading.Interlocked.CompareExchange(ref field, create(), null);
			return field;
		}
	}
}
