// Replacement of the System.Data.SqlClient classes the library uses, handing on to MySqlConnector for MariaDB (db/raldator.sql).
using System.Data.Common;
using MySqlConnector;

namespace System.Data.SqlClient
{
	/// <summary>Every MariaDB error surfaces as this; Number is MariaDB's error number.</summary>
	public sealed class SqlException : DbException
	{
		internal SqlException(MySqlException ex) : base(ex.Message, ex) { Number = ex.Number; }
		internal SqlException(string message, int number) : base(message) { Number = number; }

		public int Number { get; }
	}
}
