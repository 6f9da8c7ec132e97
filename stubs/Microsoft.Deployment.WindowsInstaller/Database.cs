// Stand-in for the Windows Installer host's API (WiX DTF): the installer's database as the custom
// actions use it. Its tables live in memory for the session, like temporary rows: the queries the
// actions run are CREATE TABLE, DROP TABLE, DELETE FROM t WHERE c = ? and SELECT * FROM t.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class Database
	{
		private static readonly Regex CreateTable = new Regex(@"^CREATE TABLE `?(\w+)`? \((.*?)(PRIMARY KEY .*)?\)$", RegexOptions.IgnoreCase);
		private static readonly Regex DropTable = new Regex(@"^DROP TABLE `?(\w+)`?$", RegexOptions.IgnoreCase);
		private static readonly Regex DeleteWhere = new Regex(@"^DELETE FROM `?(\w+)`? WHERE `?(\w+)`? = \?$", RegexOptions.IgnoreCase);
		private static readonly Regex SelectAll = new Regex(@"^SELECT \* FROM `?(\w+)`?$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Tables start empty and exist only in memory, unlike DTF, whose Database works on the
		/// tables of a real installer package.
		/// </summary>
		private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();

		internal class Table
		{
			public string[] Columns;
			public readonly List<object[]> Rows = new List<object[]>();
		}

		public void Execute(string sql)
		{
			Execute(sql, null);
		}

		public void Execute(string sql, Record parameters)
		{
			sql = sql.Trim();
			Match match;
			if ((match = CreateTable.Match(sql)).Success)
			{
				if (tables.ContainsKey(match.Groups[1].Value))
				{
					throw new InvalidOperationException("Table already exists: " + match.Groups[1].Value);
				}

				tables[match.Groups[1].Value] = new Table
				{
					Columns = match.Groups[2].Value.Split(',')
						.Select(column => column.Trim().Split(' ')[0].Trim('`'))
						.ToArray()
				};
			}
			else if ((match = DropTable.Match(sql)).Success)
			{
				GetTable(match.Groups[1].Value);
				tables.Remove(match.Groups[1].Value);
			}
			else if ((match = DeleteWhere.Match(sql)).Success)
			{
				var table = GetTable(match.Groups[1].Value);
				var column = Array.IndexOf(table.Columns, match.Groups[2].Value);
				if (column < 0)
				{
					throw new InvalidOperationException("Unknown column: " + match.Groups[2].Value);
				}

				table.Rows.RemoveAll(row => Equals(Convert.ToString(row[column]), Convert.ToString(parameters[1])));
			}
			else
			{
				// Any other query throws here, while DTF runs any valid Windows Installer SQL,
				// such as INSERT or UPDATE.
				throw new NotSupportedException("Query not supported: " + sql);
			}
		}

		public View OpenView(string sql)
		{
			var match = SelectAll.Match(sql.Trim());
			if (!match.Success)
			{
				// Only SELECT * FROM one table is accepted here; DTF opens a view on any query.
				throw new NotSupportedException("Query not supported: " + sql);
			}

			return new View(GetTable(match.Groups[1].Value));
		}

		private Table GetTable(string name)
		{
			Table table;
			if (!tables.TryGetValue(name, out table))
			{
				throw new InvalidOperationException("Unknown table: " + name);
			}

			return table;
		}
	}
}
