using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    ///  Stores diagnostic configuration.
    /// </summary>
	public sealed class DiagnosticsConfiguration
	{
		private readonly List<FixtureElement> _fixtures;

		/// <summary>
		/// Initializes a new instance of the <see cref="DiagnosticsConfiguration"/> class.
		/// </summary>
		public DiagnosticsConfiguration()
		{
			// The list is created once and handed out live by Fixtures. Callers add and remove
			// fixtures directly on it, with no copy in between.
			_fixtures = new List<FixtureElement>();
		}

        /// <summary>
        /// Gets a list of fixtures for the diagnostic.
        /// </summary>
		public IList<FixtureElement> Fixtures
		{
			get { return _fixtures; }
		}
	}

    /// <summary>
    /// Stores configurations of the fixtures of the <see cref="DiagnosticsConfiguration"/>.
    /// </summary>
	public class FixtureElement
	{
		private readonly string _type;

	    /// <summary>
	    /// Initializes a new instance of the <see cref="FixtureElement"/> class.
	    /// </summary>
	    /// <param name="type">Fixture type</param>
		public FixtureElement(string type)
		{
			// Null and empty are both rejected, so every FixtureElement carries a non-empty Type.
			if (string.IsNullOrEmpty(type))
				throw new ArgumentNullException("type");
			_type = type;
		}

        /// <summary>
        /// Gets fixture type.
        /// </summary>
		public string Type
		{
			get { return _type; }
		}
	}
}
