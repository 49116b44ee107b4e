// Replacement of the System.Data.SqlClient classes the library uses, handing on to MySqlConnector for MariaDB (db/raldator.sql).
// Stored procedures: "dbo." is dropped; parameters match the procedure's by name without '@', ignoring case; a procedure parameter
// the caller did not add is passed NULL (the procedure applies its default); a ReturnValue parameter is the procedure's last
// OUT parameter, named ReturnValue, read back as a boxed Int32. Text commands: [name] quoting becomes `name`.
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
	public sealed class SqlCommand : IDisposable
	{
		public SqlCommand(string cmdText, SqlConnection connection) { CommandText = cmdText; Connection = connection; }

		public string CommandText { get; set; }
		public SqlConnection Connection { get; set; }
		public CommandType CommandType { get; set; } = CommandType.Text;
		public int CommandTimeout { get; set; } = 30;
		public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

		public int ExecuteNonQuery()
		{
			try
			{
				MySqlCommand c = Build();
				int n = c.ExecuteNonQuery();
				ReadBack(c);
				return n;
			}
			catch (MySqlException ex) { throw new SqlException(ex); }
		}

		public SqlDataReader ExecuteReader()
		{
			try
			{
				MySqlCommand c = Build();
				return new SqlDataReader(c.ExecuteReader(), () => ReadBack(c));
			}
			catch (MySqlException ex) { throw new SqlException(ex); }
		}

		public void Dispose() { }

		MySqlCommand Build()
		{
			MySqlCommand c = new MySqlCommand { Connection = Connection.Inner, CommandTimeout = CommandTimeout };
			if (CommandType == CommandType.StoredProcedure)
			{
				c.CommandType = CommandType.StoredProcedure;
				c.CommandText = Regex.Replace(CommandText.Trim(), @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase).Replace("[", "").Replace("]", "");
				try { MySqlCommandBuilder.DeriveParameters(c); }
				catch (MySqlException ex) when (ex.Number == 0) { throw new SqlException(ex.Message, 1305); }	// unknown procedure
				foreach (SqlParameter sp in Parameters.Items)
					if (sp.Direction != ParameterDirection.ReturnValue && !c.Parameters.Contains(sp.BareName) && !c.Parameters.Contains("@" + sp.BareName))
						throw new SqlException("Procedure " + c.CommandText + " has no parameter named " + sp.ParameterName, 1318);
				foreach (MySqlParameter p in c.Parameters)
				{
					if (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput)
					{
						SqlParameter sp = Parameters.Find(p.ParameterName);
						p.Value = sp == null ? DBNull.Value : ToDb(sp.Value);
					}
				}
			}
			else
			{
				c.CommandText = Regex.Replace(CommandText, @"\[([^\]\r\n]+)\]", "`$1`");
				foreach (SqlParameter sp in Parameters.Items)
					c.Parameters.AddWithValue("@" + sp.BareName, ToDb(sp.Value));
			}
			return c;
		}

		void ReadBack(MySqlCommand c)
		{
			SqlParameter ret = Parameters.ReturnValue;
			if (ret == null || c.CommandType != CommandType.StoredProcedure)
				return;
			object v = null;
			foreach (MySqlParameter p in c.Parameters)
				if ((p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput)
					&& string.Equals(p.ParameterName.TrimStart('@'), "ReturnValue", StringComparison.OrdinalIgnoreCase))
					v = p.Value;
			ret.Value = v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
		}

		static object ToDb(object v)
		{
			if (v == null) return DBNull.Value;
			if (v is char ch) return ch == '\0' ? "" : ch.ToString();
			if (v is Enum) return Convert.ToInt32(v);
			return v;
		}
	}
}
