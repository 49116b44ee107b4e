/*
 * Holds one report's settings and moves them to and from the database through stored procedures,
 * then runs the report's own stored procedure and writes its results to CSV files. LoadFromDbase
 * either uses the ID it is given or first finds an ID from Name and OrganisationID, then fills
 * every property from one row. SQLStoredProcedure and m_UserID are set only there, so
 * LoadFromDbase must run before Execute or MakeFilename. SaveToDbase sends the settings back and
 * replaces ID with the value the procedure returns. Execute passes each non-empty result set to
 * MakeCsvFile, which writes the file and then renames it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;

namespace Raldator.LibUtils
{
	/// <summary>
	/// Simple class for storing details of a Daily Report e.g user ID and email
	/// </summary>
	public class FenveviaReportInfo
	{
		/// <summary>
		/// Initialises a report with default settings for the given report ID and organisation
		/// </summary>
		public FenveviaReportInfo(int _id, int _OrgID)
		{
			// Name starts as an empty string, not null, so LoadFromDbase can test it; Description
			// and EmailRecipient stay null until set.
			ID					= _id;
			Name				= "";
			OrganisationID		= _OrgID;
			Frequency			= ReportFrequency.Daily;
			RunNow				= false;
			LastRunOK			= true;
			SQLProcedureID		= 0;
		}

		/// <summary>
		/// Chains to the two-argument constructor for its defaults, then overrides them; m_Flags of
		/// 0 means SuperAdminOnly reads false.
		/// </summary>
		public FenveviaReportInfo(int _id, string _sName, string _sDescription, int _orgID, bool _bActive, string _sEmail,
			ReportFrequency _frequency, int _SqlProcID, DateTime _runStartDate, DateTime _runEndDate)			// ie, Active daily reports
				: this(_id, _orgID)
		{
			Name				= _sName;
			Description			= _sDescription;
			Active				= _bActive;
			EmailRecipient		= _sEmail;
			Frequency			= _frequency;
			RunStartDate		= _runStartDate;
			RunEndDate			= _runEndDate;
			SQLProcedureID		= _SqlProcID;
			m_Flags				= 0;
		}

		/// <summary>
		/// ID is left at 0, so a later LoadFromDbase looks the report up by this name within the
		/// organisation.
		/// </summary>
		public FenveviaReportInfo(string _sReportTemplateName, int _orgID)															// ie, new blank template
			: this(0, _orgID)
		{
			Name				= _sReportTemplateName;
		}



		//----------------------------------------------------------
		// Types
		//----------------------------------------------------------
		public enum ReportFrequency : int
		{
			/// <summary>
			/// Stored as a plain int (Daily 1, Weekly 2, Monthly 3, Manual 4); LoadFromDbase casts
			/// the database value back without checking its range.
			/// </summary>
			Daily = 1,
			Weekly,
			Monthly,
			Manual,
		}


		//----------------------------------------------------------
		// Fields
		//----------------------------------------------------------
		protected int m_UserID;
		protected int m_Flags;
		protected int m_OrganisationFlags;


		//----------------------------------------------------------
		// Properties
		//----------------------------------------------------------
		public int ID { get; set; }

		public string Name { get; set; }

		public bool Active { get; set; }

		public int OrganisationID { get; set; }

		public string OrganisationName { get; protected set; }

		public string SQLStoredProcedure { get; protected set; }

		public int SQLProcedureID { get; set; }

		public string Description { get; set; }

		public ReportFrequency Frequency { get; set; }

		public string EmailRecipient { get; set; }

		public bool RunNow { get; protected set; }

		public DateTime LastRunTime { get; set; }

		public bool LastRunOK { get; set; }

		public DateTime RunStartDate { get; set; }

		public DateTime RunEndDate { get; set; }

		/// <summary>
		/// Both run-day values come from RunEndDate: DayOfWeek gives Sunday 0 to Saturday 6, so a
		/// Wednesday end date gives 3, and RunDayOfMonth gives 1 to 31.
		/// </summary>
		public int RunDayOfWeek { get { return (int)RunEndDate.DayOfWeek; } }

		public int RunDayOfMonth { get { return RunEndDate.Day; } }

		public bool SuperAdminOnly
		{
			get
			{
				return m_Flags.HasFlag(DbaseUtils.ReportFlags.SuperAdminOnly);
			}

			
			protected set
			{
				// Sets or clears only the SuperAdminOnly bit, so other bits in m_Flags keep their
				// values.
				m_Flags = value
					? m_Flags.SetFlag(DbaseUtils.ReportFlags.SuperAdminOnly)
					: m_Flags.ClearFlag(DbaseUtils.ReportFlags.SuperAdminOnly);
			}
		}

		/// <summary>
		/// Gets the email configuration type for this report based on
		/// organisation flags set by the administrator
		/// </summary>
		public EmailSenderType EmailType
		{
			// Worked out on every read from m_OrganisationFlags, which stays 0 until LoadFromDbase
			// has run.
			get { return EmailSender.GetTypeFromOrganisationFlags(m_OrganisationFlags); }
		}



		//----------------------------------------------------------
		// Methods
		//----------------------------------------------------------
		public void LoadFromDbase(FenveviaDatabase _dBase, DbaseUtils.UserStatus _userStatusID = DbaseUtils.UserStatus.Administrator)
		{
			// Runs in two stages: a name lookup that only runs when ID is 0, then a detail load
			// that only runs when an ID is known. When neither finds a row, the object keeps its
			// current values.
			FenveviaTracer.Trace("()");

			// If the ID has been left at 0, then they must have specified a Name. 
			// Ask Dbase to find the ID for this named report
			if (ID == 0 && Name.NotEmpty())
			{
				SqlDataReader sqlReader = null;
				try
				{
					SqlCommand sqlCmd = new SqlCommand("dbo.GetReportByName2", _dBase.Connection);
					sqlCmd.CommandType = CommandType.StoredProcedure;
					sqlCmd.Parameters.AddParameter("@Name", SqlDbType.VarChar, Name);
					sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
					FenveviaTracer.Trace(sqlCmd);
					sqlReader = sqlCmd.ExecuteReader();
					// Only the first matching row is used; when there is none, ID stays 0 and the
					// detail stage is skipped.
					if (sqlReader.Read())
					{
						ID = sqlReader.SafeInt("ReportID");
					}
				}
				finally
				{
					if (sqlReader != null)
						sqlReader.Close();
				}
			}

			// If the ID is still not zero (because they specified one or it was found by name)
			// we can now use it to obtain report details
			if (ID != 0)
			{
				bool bDone = false;
				int iWaitAndRetry = 0;
				SqlCommand cmd = null;
				// The loop ends on success or when iWaitAndRetry reaches MAX_SQL_RETRIES; the
				// counter only changes inside WaitAndRetry, which gets it by reference.
				while (!bDone && (iWaitAndRetry < FenveviaDatabase.MAX_SQL_RETRIES))
				{
					cmd = new SqlCommand("dbo.GetReportDetails2", _dBase.Connection);
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Parameters.AddParameter("@ReportID", SqlDbType.Int, ID);

					SqlDataReader sqlReader = null;
					try
					{
						FenveviaTracer.Trace(cmd);
						sqlReader = cmd.ExecuteReader();
						if (sqlReader.Read())
						{
							// ID is overwritten with the row's own ReportID, so the stored value
							// replaces the one passed in.
							ID					= sqlReader.SafeInt("ReportID");
							Name				= sqlReader.SafeString("Name");
							Active				= sqlReader.SafeBool("Active");
							OrganisationID		= sqlReader.SafeInt("OrganisationID");
							m_UserID			= sqlReader.SafeInt("UserID");
							OrganisationName	= sqlReader.SafeString("OrganisationName");
							SQLStoredProcedure	= sqlReader.SafeString("SqlStoredProcedure");
							SQLProcedureID		= sqlReader.SafeInt("SqlProcID");
							Description			= sqlReader.SafeString("ReportDescription");
							Frequency			= (ReportFrequency)sqlReader.SafeInt("Frequency");
							EmailRecipient		= sqlReader.SafeString("EmailRecipient");
							LastRunOK			= sqlReader.SafeBool("LastRunOK");
							LastRunTime			= sqlReader.SafeDateTime("LastRunDate");
							RunNow				= sqlReader.SafeBool("RunNow");
							m_Flags				= sqlReader.SafeInt("ReportFlags");
							m_OrganisationFlags	= sqlReader.SafeInt("OrganisationFlags");
							RunStartDate		= sqlReader.SafeDateTime("RunStartDate");
							RunEndDate			= sqlReader.SafeDateTime("RunEndDate");
						}
						// Set even when no row came back, so a missing report ends the loop
						// without a retry.
						bDone = true;
					}
					catch (System.Data.SqlClient.SqlException _e)
					{
						// The reader is closed before the retry because the next command uses the
						// same connection.
						if (sqlReader != null)
						{
							sqlReader.Close();
							sqlReader = null;
						}
						FenveviaDatabase.WaitAndRetry(_e, ref iWaitAndRetry, cmd.CommandText);
					}
					finally
					{
						if (sqlReader != null)
							sqlReader.Close();
					}
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Sends every setting and replaces ID with the procedure's return value, retrying on
		/// SqlException like LoadFromDbase.
		/// </summary>
		public int SaveToDbase(FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("()");

			bool bDone = false;
			int iWaitAndRetry = 0;
			SqlCommand cmd = null;
			while (!bDone && (iWaitAndRetry < FenveviaDatabase.MAX_SQL_RETRIES))
			{
				try
				{
					cmd = new SqlCommand("dbo.AddOrUpdateReport2", _dBase.Connection);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddParameter("@ReportID", SqlDbType.Int, ID);
					cmd.Parameters.AddParameter("@Name", SqlDbType.VarChar, Name);
					cmd.Parameters.AddParameter("@Description", SqlDbType.VarChar, Description);
					cmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
					cmd.Parameters.AddParameter("@Active", SqlDbType.Bit, Active ? 1 : 0);
					cmd.Parameters.AddParameter("@EmailRecipient", SqlDbType.VarChar, EmailRecipient);
					cmd.Parameters.AddParameter("@Frequency", SqlDbType.Int, (int)Frequency);
					cmd.Parameters.AddParameter("@Flags", SqlDbType.Int, m_Flags);
					cmd.Parameters.AddParameter("@SqlProcID", SqlDbType.Int, SQLProcedureID);
					// A date still at DateTime.MinValue counts as unset and its parameter is not
					// sent at all.
					if (RunStartDate != DateTime.MinValue)
						cmd.Parameters.AddParameter("@RunStartDate", SqlDbType.DateTime, RunStartDate);
					if (RunEndDate != DateTime.MinValue)
						cmd.Parameters.AddParameter("@RunEndDate", SqlDbType.DateTime, RunEndDate);

					// This is how we pass back the id of the report added into the database.
					cmd.Parameters.Add(new SqlParameter("@returnValue", System.Data.SqlDbType.Int));
					cmd.Parameters["@returnValue"].Direction = System.Data.ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();
					// The return value is read through ToString and int.Parse, so only a numeric
					// return value gives an ID here.
					ID = int.Parse(cmd.Parameters["@returnValue"].Value.ToString());

					bDone = true;
				}
				catch (SqlException _e)
				{
					// When the retries run out without success, the loop ends and the method
					// returns the ID it already had.
					FenveviaDatabase.WaitAndRetry(_e, ref iWaitAndRetry, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - returns " + ID);
			return ID;
		}

		public string MakeFilename(DateTime _dtExec)
		{
			string sDate;
			try
			{
				// The date part uses the yyyy-MM-dd_HH-mm pattern; the "~" left in the result is
				// replaced later by MakeCsvFile.
				sDate = _dtExec.ToString("yyyy-MM-dd_HH-mm");
			}
			catch {
				sDate = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
			}
			// For example Name "Sales" and user 7 give "Sales for <date>_7_~.csv".
			return string.Format("{0} for {1}_{2}_~.csv", Name, sDate, m_UserID);
		}

		public string[] Execute(FenveviaDatabase _dBase, string _sOutputFileBaseName, DateTime _dtStart, DateTime _dtEnd)
		{
			FenveviaTracer.Trace("(_sOutputFileBaseName='{0}', dtStart={1}, dtEnd={2})", _sOutputFileBaseName, _dtStart.ToSqlString(true), _dtEnd.ToSqlString(true));
			List<string> files = new List<string>();
			SqlDataReader sqlReader = null;
			try
			{
				// SQLStoredProcedure is only filled by LoadFromDbase; each call may take up to 120
				// seconds before it times out.
				SqlCommand sqlCmd = new SqlCommand(SQLStoredProcedure, _dBase.Connection);
				sqlCmd.CommandType = CommandType.StoredProcedure;
				sqlCmd.CommandTimeout = 120;
				sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
				sqlCmd.Parameters.AddParameter("@StartDate", SqlDbType.DateTime, _dtStart);
				sqlCmd.Parameters.AddParameter("@EndDate", SqlDbType.DateTime, _dtEnd);
				FenveviaTracer.Trace(sqlCmd);
				sqlReader = sqlCmd.ExecuteReader();

				// The SQL SP used can return multiple result sets, so we must handle this
				// possibility by iterating all result sets
				int iUnique = 1;
				// A do-while is used so the first result set is handled before NextResult moves
				// on. Empty sets, or an empty base name, write no file, and iUnique only grows
				// when a file is written.
				do
				{
					if (sqlReader.HasRows && _sOutputFileBaseName.NotEmpty())
					{
						string sReportFile = MakeCsvFile(sqlReader, _sOutputFileBaseName, iUnique++);
						files.Add(sReportFile);
					}
				} while (sqlReader.NextResult());
			}
			catch (Exception _e)
			{
				FenveviaTracer.Error(_e);
				// Every failure, including file errors from MakeCsvFile, reaches the caller as a
				// FenveviaReportException.
				throw new FenveviaReportException(string.Format("SQL Error executing report {0}. {1}.", _e.Message, _e.InnerException != null ? _e.InnerException.Message : ""));
			}
			finally
			{
				if (sqlReader != null)
					sqlReader.Close();
			}
			FenveviaTracer.Trace("() - return [{0}] files", files.Count);
			return files.ToArray();
		}

		/// <summary>
		/// Writes the header and all rows to _sReportFile, then moves the file to a name built from
		/// the first organisation value found, and returns the final path.
		/// </summary>
		public string MakeCsvFile(SqlDataReader _sqlReader, string _sReportFile, int _uniqueCt)
		{
			FenveviaTracer.Trace("(sReportFile='{0}', _uniqueCt={1})", _sReportFile, _uniqueCt);
			string sRealReportFile = _sReportFile;
			// Prepare our CSV file writer
			FenveviaCsvFileWriter csvWriter = null;
			try
			{
				csvWriter = new FenveviaCsvFileWriter(_sReportFile);
				csvWriter.OpenWriter();

				// Write the header row
				List<string> headerCols = new List<string>();
				int iOrgCol = -1;
				string sOrgName = "";
				for (int iCol = 0; iCol < _sqlReader.FieldCount; iCol++)
				{
					string sCol = _sqlReader.GetName(iCol);
					headerCols.Add(sCol);
					// Because the loop keeps going, the last column whose name begins with
					// "Organisation" is the one used.
					if (sCol.Begins("Organisation"))
						iOrgCol = iCol;
				}
				csvWriter.HeaderColumns = headerCols.ToArray();
				csvWriter.WriteWholeLine(csvWriter.HeaderColumns);

				// Write the data rows
				if (_sqlReader.HasRows)
				{
					while (_sqlReader.Read())
					{
						string[] line = _sqlReader.GetRow();
						csvWriter.WriteWholeLine(line);
						// Only the first non-empty organisation value is kept for the file name.
						if (iOrgCol > -1 && sOrgName.IsEmpty())
							sOrgName = line[iOrgCol];
					}
				}
				// the "~" of the file name (not of a folder): the organisation, numbered from the second result set on, else the result set's number
				string sName = sOrgName.NotEmpty() ? Utils.MakeLegalFilename(sOrgName) + (_uniqueCt > 1 ? "_" + _uniqueCt : "") : _uniqueCt.ToString();
				// For example "Sales for D_7_~.csv" with organisation "North" becomes "Sales for
				// D_7_North.csv" for set 1 and "Sales for D_7_North_2.csv" for set 2; without an
				// organisation column, set 2 gives "Sales for D_7_2.csv".
				sRealReportFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_sReportFile), System.IO.Path.GetFileName(_sReportFile).Replace("~", sName));
			}
			finally
			{
				// The writer is closed here, before the move below, so the file is no longer held
				// open when it is renamed.
				if (csvWriter != null)
					csvWriter.Close();
			}

			// When the name had no "~", the path is unchanged and the file stays where it was
			// written.
			if (!sRealReportFile.Is(_sReportFile))
			{
				Utils.FileForceMove(_sReportFile, sRealReportFile);
			}
			FenveviaTracer.Trace("() - returns {0}", sRealReportFile);
			return sRealReportFile;
		}

		public override string ToString()
		{
			// Gives only the report name, with no ID or organisation.
			return Name;
		}
	}

	//-----------------------------------------------------------------------
	public class FenveviaReportException : Exception
	{
		public FenveviaReportException(string _sMsg) : base(_sMsg)
		{
		}
	}
}
