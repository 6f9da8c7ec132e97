/*
 * Turns the serialized user context carried by a report task into objects. ResolveUserContext
 * returns the deserialized UserContext, and ResolveDataContext copies its keys into a private
 * dictionary-backed IUserContext. Both return null when the task's UserContext is null or empty.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Runner.Executing
{
	internal static class ReportTaskExtension
	{
		public static UserContext ResolveUserContext(this ReportTask task)
		{
			if (task == null)
				throw new ArgumentNullException(nameof(task));

			var userContext = task.UserContext;
			return string.IsNullOrEmpty(userContext) ? null : UserContextExtensions.Deserialize(userContext);
		}

		/// <summary>
		/// Unlike ResolveUserContext, this method traces parse errors and returns null instead of
		/// throwing. A null task still throws when UserContext is read.
		/// </summary>
		public static IUserContext ResolveDataContext(this ReportTask task)
		{
			var userContext = task.UserContext;
			if(string.IsNullOrEmpty(userContext)) return null;

			try
			{
				var arsUserContext = UserContextExtensions.Deserialize(userContext);

				var lancerUserContext = new LancerUserContext();

				foreach (var key in arsUserContext.Keys)
				{
					if (string.IsNullOrEmpty(key)) continue;

					// A key with a single value is copied as that value only. Its multi-value list
					// is read only when GetValue returns null, and a key with neither is dropped.
					var singleValue = arsUserContext.GetValue(key);

					if (singleValue != null)
					{
						lancerUserContext.SetValue(key, singleValue);
					}
					else
					{
						var values = arsUserContext.GetValues(key);
						if (values != null)
							lancerUserContext.SetValues(key, values);
					}
				}

				return lancerUserContext;
			}
			catch (Exception ex)
			{
				DiagContext.Runner.TraceError("Unable to parse user context: " + ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Single values and multi-value lists live in separate dictionaries, so one key may hold
		/// both. Setting a key replaces its earlier entry, and an empty key throws
		/// ArgumentNullException.
		/// </summary>
		private sealed class LancerUserContext : IUserContext
		{
			public string GetValue(string key)
			{
				if (string.IsNullOrEmpty(key))
					throw new ArgumentNullException(nameof(key));

				// A missing key gives null rather than throwing.
				return _singleValues.TryGetValue(key, out var singleValue) ? singleValue : null;
			}

			public string[] GetValues(string key)
			{
				if (string.IsNullOrEmpty(key))
					throw new ArgumentNullException(nameof(key));

				return _multiValues.TryGetValue(key, out var multiValues) ? multiValues : null;
			}

			public void SetValue(string key, string value)
			{
				if (string.IsNullOrEmpty(key))
					throw new ArgumentNullException(nameof(key));

				if (value == null)
					throw new ArgumentNullException(nameof(value));

				if (_singleValues.ContainsKey(key))
					_singleValues.Remove(key);

				_singleValues.Add(key, value);
			}

			public void SetValues(string key, string[] values)
			{
				if (string.IsNullOrEmpty(key))
					throw new ArgumentNullException(nameof(key));

				if (values == null)
					throw new ArgumentNullException(nameof(values));

				if (_multiValues.ContainsKey(key))
					_multiValues.Remove(key);

				_multiValues.Add(key, values);
			}

			private readonly Dictionary<string, string> _singleValues = new Dictionary<string, string>();
			private readonly Dictionary<string, string[]> _multiValues = new Dictionary<string, string[]>();
		}
	}
}
