// Replacement of the System.Data.SqlClient classes the library uses, handing on to MySqlConnector for MariaDB (db/raldator.sql).
using MySqlConnector;

namespace System.Data.SqlClient
{
	public sealed class SqlConnection : IDisposable
	{
		internal readonly MySqlConnection Inner;

		public SqlConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

		public ConnectionState State => Inner.State;
		public void Open() { try { Inner.Open(); } catch (MySqlException ex) { throw new SqlException(ex); } }
		public void Close() => Inner.Close();
		public void Dispose() => Inner.Dispose();
	}
}
