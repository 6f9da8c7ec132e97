// Stand-in for the Windows Installer host's API (WiX DTF): a view over one table of the session's
// database; Execute takes the rows for enumeration and InsertTemporary adds a row for the session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class View : IEnumerable<Record>, IDisposable
	{
		private readonly Database.Table table;
		private List<object[]> result;

		internal View(Database.Table table)
		{
			this.table = table;
		}

		public void Execute()
		{
			result = table.Rows.Select(row => (object[])row.Clone()).ToList();
		}

		public void InsertTemporary(Record record)
		{
			var row = new object[table.Columns.Length];
			Array.Copy(record.Fields, row, Math.Min(row.Length, record.Fields.Length));
			table.Rows.Add(row);
		}

		public IEnumerator<Record> GetEnumerator()
		{
			if (result == null)
			{
				throw new InvalidOperationException("The view is not executed.");
			}

			return result.Select(row => new Record(row)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}
