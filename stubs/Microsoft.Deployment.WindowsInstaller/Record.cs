// Stand-in for the Windows Installer host's API (WiX DTF): a row of fields numbered from 1, used
// for query parameters and for the rows of a view.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class Record : IDisposable
	{
		private readonly object[] fields;

		public Record(int fieldCount)
		{
			fields = new object[fieldCount];
		}

		public Record(params object[] fields)
		{
			this.fields = (object[])fields.Clone();
		}

		public object this[int field]
		{
			get { return fields[field - 1]; }
			set { fields[field - 1] = value; }
		}

		internal object[] Fields
		{
			get { return fields; }
		}

		public void Dispose()
		{
		}
	}
}
