// Replacement of the System.Data.SqlClient classes the library uses, handing on to MySqlConnector for MariaDB (db/raldator.sql).
using System.Collections;
using System.Collections.Generic;

namespace System.Data.SqlClient
{
	public sealed class SqlParameter
	{
		public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }

		public string ParameterName { get; set; }
		public SqlDbType SqlDbType { get; set; }
		public object Value { get; set; }
		public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public int Size { get; set; }

		/// <summary>The name without '@', as the MariaDB procedures name their parameters.</summary>
		internal string BareName => ParameterName.TrimStart('@');
	}

	public sealed class SqlParameterCollection : IEnumerable
	{
		readonly List<SqlParameter> m_List = new List<SqlParameter>();

		public SqlParameter Add(SqlParameter value) { m_List.Add(value); return value; }
		public int Count => m_List.Count;
		public SqlParameter this[string parameterName] => Find(parameterName) ?? throw new IndexOutOfRangeException("No SqlParameter named " + parameterName);
		public IEnumerator GetEnumerator() => m_List.GetEnumerator();

		/// <summary>Matches by name without '@', ignoring case.</summary>
		internal SqlParameter Find(string name)
		{
			name = name.TrimStart('@');
			return m_List.Find(p => string.Equals(p.BareName, name, StringComparison.OrdinalIgnoreCase));
		}
		internal SqlParameter ReturnValue => m_List.Find(p => p.Direction == ParameterDirection.ReturnValue);
		internal IEnumerable<SqlParameter> Items => m_List;
	}
}
