using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

namespace Raldator.LibUtils
{
	// The settings of the library: appSettings and connectionStrings of the running program's
	// .config (web.config / <program>.exe.config), or of an explicitly named .config file.
	public class FenveviaConfigSettings
	{
		// The appSettings key whose value identifies this server (first two characters: the
		// Mailmark originating server; also a prefix of the letter combine hash).
		public const string SERVER_ID = "ServerID";

		// The connectionStrings entry that holds the database connection string.
		private const string SQL_CONNECTION_NAME = "Raldator";

		protected NameValueCollection m_AppSettings;
		protected string m_sSqlConnection;

		// The running program's own configuration.
		public FenveviaConfigSettings() : this(null) { }

		// _sConfigFile: path of a .config file to read; null or empty = the program's own.
		// A file that does not exist gives no settings.
		public FenveviaConfigSettings(string _sConfigFile)
		{
			ConnectionStringSettings CSS = null;
			if (_sConfigFile.IsEmpty())
			{
				// The program's own appSettings are used as they are, not copied.
				m_AppSettings = ConfigurationManager.AppSettings;
				CSS = ConfigurationManager.ConnectionStrings[SQL_CONNECTION_NAME];
			}
			else
			{
				FenveviaTracer.Trace("(_sConfigFile={0})", _sConfigFile);
				// Always a collection, so lookups against a missing file give "" rather than
				// failing.
				m_AppSettings = new NameValueCollection();
				if (File.Exists(_sConfigFile))
				{
					ExeConfigurationFileMap map = new ExeConfigurationFileMap();
					map.ExeConfigFilename = _sConfigFile;
					Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
					foreach (KeyValueConfigurationElement kv in config.AppSettings.Settings)
					{
						m_AppSettings[kv.Key] = kv.Value;
					}
					CSS = config.ConnectionStrings.ConnectionStrings[SQL_CONNECTION_NAME];
				}
				else
				{
					FenveviaTracer.Trace("() - no such file, no settings");
				}
				FenveviaTracer.Trace("() - return [{0} settings]", m_AppSettings.Count);
			}
			// With no connectionStrings entry, or none read, this is "" instead of null.
			m_sSqlConnection = (CSS != null ? CSS.ConnectionString : null) ?? "";
		}

		// The appSettings value of _sKey, "" when there is none.
		public string this[string _sKey]
		{
			get { return m_AppSettings[_sKey] ?? ""; }
		}

		// The appSettings value of _sKey as an int, _Default when absent or not a number.
		public int GetInt(string _sKey, int _Default)
		{
			int iValue;
			// Surrounding spaces are allowed: " 12 " gives 12.
			if (int.TryParse(this[_sKey].Trim(), out iValue))
				return iValue;
			return _Default;
		}

		// The database connection string (connectionStrings entry "Raldator"), "" when absent.
		public string SqlConnection
		{
			get { return m_sSqlConnection; }
		}
	} // FenveviaConfigSettings
} // Raldator.LibUtils
