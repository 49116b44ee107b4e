// Replacement of the System.Data.SqlClient classes the library uses, handing on to MySqlConnector for MariaDB (db/raldator.sql).
// Keeps what the MyExtensions helpers rely on: GetOrdinal throws IndexOutOfRangeException for an unknown column,
// GetSqlBinary reads a BLOB, NextResult moves to the next result set.
using System.Data.SqlTypes;
using MySqlConnector;

namespace System.Data.SqlClient
{
	public sealed class SqlDataReader : IDisposable
	{
		readonly MySqlDataReader m_Inner;
		Action m_OnClose;

		internal SqlDataReader(MySqlDataReader inner, Action onClose) { m_Inner = inner; m_OnClose = onClose; }

		public bool Read() { try { return m_Inner.Read(); } catch (MySqlException ex) { throw new SqlException(ex); } }
		public bool NextResult() { try { return m_Inner.NextResult(); } catch (MySqlException ex) { throw new SqlException(ex); } }
		public bool HasRows => m_Inner.HasRows;
		public int FieldCount => m_Inner.FieldCount;
		public string GetName(int i) => m_Inner.GetName(i);
		public object this[int i] => m_Inner.GetValue(i);
		public object this[string name] => m_Inner.GetValue(GetOrdinal(name));

		public int GetOrdinal(string name)
		{
			int found = -1;
			for (int i = 0; i < m_Inner.FieldCount; i++)
			{
				if (m_Inner.GetName(i) == name) return i;
				if (found < 0 && string.Equals(m_Inner.GetName(i), name, StringComparison.OrdinalIgnoreCase)) found = i;
			}
			if (found < 0) throw new IndexOutOfRangeException(name);
			return found;
		}

		public SqlBinary GetSqlBinary(int i) => m_Inner.IsDBNull(i) ? SqlBinary.Null : new SqlBinary((byte[])m_Inner.GetValue(i));

		public void Close()
		{
			try { m_Inner.Close(); } catch (MySqlException ex) { throw new SqlException(ex); }
			finally { m_OnClose?.Invoke(); m_OnClose = null; }
		}
		public void Dispose() => Close();
	}
}
