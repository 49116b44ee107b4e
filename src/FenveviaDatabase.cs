using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Drawing;
using System.Threading;

using Raldator.LibUtils;

namespace Raldator.LibUtils
{
	/// <summary>
	/// This class contains all database-specific functions. Use it to access the PostedIt DB.
	/// Open the DB with a call to FenveviaDatabase.Open() and then cache the object to use the returned object's functions instead of these static ones
	/// </summary>
	public sealed class FenveviaDatabase
	{
		/// <returns>The FenveviaDatabase object, but if there's any problem with the connection this
		/// function will throw an exception.</returns>
        public static FenveviaDatabase Open()
        {
			FenveviaDatabase db = new FenveviaDatabase();

			db.Connection = new SqlConnection(db.m_sConnectionString);
            // The connection stays open until Close(_db); every method here uses it directly and
            // never reopens it.
            db.Connection.Open();

			return (db);
        }
		/// <summary>
		/// If this object has an open connection, close it. You must always call this to close the DL link!
		/// </summary>
		public static void Close(FenveviaDatabase _db)
		{
			// Null is accepted so that callers can close in a finally block even when Open threw.
			if (_db != null)
				_db.Close();
		}

		/// <summary>
		/// Retrieves and returns a list of all the active outputs where each is represented by "Name~OutputID".
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public FenveviaOutputInfo[] GetActiveOutputIDsAndNames()
		{
			FenveviaTracer.Trace("()");

			List<FenveviaOutputInfo> o = new List<FenveviaOutputInfo>();

			bool done = false;
			int retryCt = 0;
			SqlCommand cmd = null;

			// Every SqlException goes to WaitAndRetry, not only deadlocks; any other exception
			// leaves at once.
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				SqlDataReader r = null;
				try
				{
					// The list is cleared on each attempt so that rows read before a failed
					// attempt are not kept twice.
					o.Clear();
					cmd = new SqlCommand("dbo.GetActiveOutputs", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					FenveviaTracer.Trace(cmd);
					r = cmd.ExecuteReader();
					while (r.Read())
					{
						FenveviaOutputInfo oi = new FenveviaOutputInfo(0);
						oi.LoadFromReader(r, false);
						o.Add(oi);
					}
					done = true;
				}
				catch (SqlException ex)
				{
					// The reader is closed before waiting so the connection is free for the next
					// attempt, since a SqlConnection allows one open reader unless MARS is
					// enabled. Nulling it stops finally from closing it again.
					if (r != null)
					{
						r.Close();
						r = null;
					}
					// cmd is set at the top of the try, before anything that can raise a
					// SqlException, so CommandText is available here.
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
				finally
				{
					if (r != null)
						r.Close();
				}
			}

			FenveviaTracer.Trace("() - returns {0} outputs", o.Count);
			return (o.ToArray());
		}
		/// <summary>
		/// Retrieves an array of all Envelopes available for the organisation and user status supplied.
		/// User status 'Normal' and 'AdministratorWithStaffManagement' will only receive active envelopes.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public FenveviaEnvelopeInfo[] GetEnvelopesAll(int _OrgID, DbaseUtils.UserStatus _UserStatusID)
		{
			FenveviaTracer.Trace("(_OrgID={0}, _UserStatusID={1})", _OrgID, _UserStatusID.ToString());

			List<FenveviaEnvelopeInfo> o = new List<FenveviaEnvelopeInfo>();

			bool done = false;
			int retryCt = 0;
			SqlCommand cmd = null;

			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				SqlDataReader r = null;
				try
				{
					o.Clear();
					cmd = new SqlCommand("dbo.GetEnvelopesAll", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);
					cmd.AddParameter("@AdminLevel", SqlDbType.Int, (int)_UserStatusID);

					FenveviaTracer.Trace(cmd);
					r = cmd.ExecuteReader();
					while (r.Read())
					{
						FenveviaEnvelopeInfo ei = new FenveviaEnvelopeInfo(r.SafeInt("EnvelopeID"), r.SafeInt("OrganisationID"), r.SafeString("EnvelopeName"), r.SafeInt("MaxSheets"), r.SafeBool("Active"), r.SafeInt("EnvelopeFlags"));
						o.Add(ei);
					}
					done = true;
				}
				catch (SqlException ex)
				{
					if (r != null)
					{
						r.Close();
						r = null;
					}
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
				catch (Exception ex)
				{
					FenveviaTracer.Error(ex);
					throw;
				}
				finally
				{
					if (r != null)
						r.Close();
				}
			}

			FenveviaTracer.Trace("() - returns {0} envelopes", o.Count);
			return (o.ToArray());
		}
		/// <summary>
		/// Retrieves a the list of organisations available to the supplied user's status.
		/// User status 'Normal' and 'AdministratorWithStaffManagement' will only receive active organisations.
		/// </summary>
		public FenveviaOrganisationInfo[] GetOrganisations(DbaseUtils.UserStatus _UserStatusID)
		{
			FenveviaTracer.Trace("(_UserStatusID={0})", _UserStatusID.ToString());
			
			List<FenveviaOrganisationInfo> o = new List<FenveviaOrganisationInfo>();

			bool done = false;
			int retryCt = 0;
			SqlCommand cmd = null;

			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				SqlDataReader r = null;
				try
				{
					o.Clear();
					cmd = new SqlCommand("dbo.GetOrganisationsList", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AdminLevel", SqlDbType.Int, (int)_UserStatusID);

					FenveviaTracer.Trace(cmd);
					r = cmd.ExecuteReader();
					while (r.Read())
					{
						FenveviaOrganisationInfo oi = new FenveviaOrganisationInfo(r.SafeInt("OrganisationID"), r.SafeString("OrganisationName"), r.SafeBool("Active"), r.SafeInt("ArchivePeriod"));
						o.Add(oi);
					}
					done = true;
				}
				catch (SqlException ex)
				{
					if (r != null)
					{
						r.Close();
						r = null;
					}
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
				finally
				{
					if (r != null)
						r.Close();
				}
			}

			FenveviaTracer.Trace("() - returns {0} organisations", o.Count);
			return (o.ToArray());
		}
		/// <summary>
		/// Retrieves the address box coordinates for the given envelope and organisation.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public Rectangle GetAddressBox(int _OrgID, string _EnvelopeName)
		{
			// This returns an empty rectangle when no row matches or on any error. Errors are
			// logged, not thrown, and the call is made once.
			Rectangle retval = new Rectangle(0, 0, 0, 0);

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetAddressBox", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@OrgID", SqlDbType.Int, _OrgID);
				cmd.AddParameter("@EnvName", SqlDbType.VarChar, _EnvelopeName);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
					retval = new Rectangle(r.SafeInt("Box_X"), r.SafeInt("Box_Y"), r.SafeInt("Box_W"), r.SafeInt("Box_H"));
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			return (retval);
		}

		/// <summary>
		/// Adds the given address to the customer's address book, and sets the CombineHash to the newly stored address's ID.
		/// </summary>
		public void AddToContactList(FenveviaAddressInfo _AI, int _UserID)
		{
			bool done = false;
			int retryCt = 0;

			FenveviaTracer.Trace("(AddressInfo={0})", _AI);
			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.AddToContactList", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@NameAndAddress", SqlDbType.VarChar, _AI.ToString("-P"));
					cmd.AddParameter("@PostCode", SqlDbType.VarChar, _AI.PostCode);
					cmd.AddParameter("@UserID", SqlDbType.Int, _UserID);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();
					
					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}
		/// <summary>
		/// Updates the database for the given ID, removing the letter and its file reference.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public void DeleteLetter(int _UserID, long _LetterID)
		{
			bool done = false;
			int retryCt = 0;

			FenveviaTracer.Trace("(UserID={0}, LetterID={1})", _UserID, _LetterID);
			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.DeleteLetter", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LetterID);
					cmd.AddParameter("@UserID", SqlDbType.Int, _UserID);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// This function marks the given array of letters as deleted in the DB, making them unviewable for the user, but keeps the file around so that the DBA can still retrieve it in the future.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <param name="_aLetters">An array of letters to be set in the DB as deleted.</param>
		public void DeleteLetters(FenveviaLetterInfo[] _aLetters)
		{
			FenveviaTracer.Trace("([LetterCount={0}])", _aLetters.Length);

			bool done = false;
			int retryCt = 0;
			// The XML is built once outside the loop, so every retry sends the same document.
			string allLettersInXml = GetLetterIDsAsXmlParameter(_aLetters, false);

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.DeleteLettersXml", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AllIdXml", SqlDbType.VarChar, allLettersInXml);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// This function updates all the given letters in the DB by setting their hashed combined value and flagging that they are no longer in the website's file system.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <param name="_aLetters">An array of letters to be set in the DB to say that they have been moved off of the website.</param>
		/// <param name="_bFileIsDeleted">OPTIONAL: If set this flags the files table to say archived as well.</param>
		/// <param name="_bArchiveAndUpdateHash">OPTIONAL: If set the hash used is based on .ArchiveData (inc .AddressBlock), otherwise the hash is based on .CombineHash.</param>
		public void UpdateLetters(FenveviaLetterInfo[] _aLetters, bool _bFileIsDeleted = false, bool _bArchiveAndUpdateHash = false)
		{
			FenveviaTracer.Trace("([LetterCount={0}], _bFileIsDeleted={1}, _bArchiveAndUpdateHash={2})", _aLetters.Length, _bFileIsDeleted, _bArchiveAndUpdateHash);

			bool done = false;
			int retryCt = 0;

			string allLettersInXml = GetLetterIDsAsXmlParameter(_aLetters, _bArchiveAndUpdateHash);

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.UpdateLettersXml", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AllIdXml", SqlDbType.Xml, allLettersInXml);

					// The optional flags are added only when set; otherwise the parameter is not
					// sent at all.
					if (_bFileIsDeleted)
						cmd.AddParameter("@FileIsDeleted", SqlDbType.Int, 1);
					if (_bArchiveAndUpdateHash)
						cmd.AddParameter("@ArchiveAndUpdateHash", SqlDbType.Int, 1);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// This function updates all the given letters in the DB by setting the given new status.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public void UpdateLettersStatus(FenveviaLetterInfo[] _aLetters, DbaseUtils.LetterStatus _NewStatus)
		{
			FenveviaTracer.Trace("([LetterCount={0}], NewStatus={1})", _aLetters.Length, _NewStatus);

			bool done = false;
			int retryCt = 0;

			string allLettersInXml = GetLetterIDsAsXmlParameter(_aLetters, false);

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.UpdateLettersStatusIDXml", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AllIdXml", SqlDbType.VarChar, allLettersInXml);
					cmd.AddParameter("@NewStatus", SqlDbType.Int, (int)_NewStatus);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// This function updates all the given letters matching the given criteria, setting the given new status.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <returns>The number of letters updated.</returns>
		public int UpdateAllMatchingLettersStatus(int _UserID, DbaseUtils.LetterStatus _CurrentStatus, DbaseUtils.LetterStatus _NewStatus, string _sFilterReference, string _sFilterPerson, string _sFilterPostcode, string _sFilterDate)
		{
			FenveviaTracer.Trace("([UserID={0}], CurrentStatus={1}, NewStatus={2})", _UserID, _CurrentStatus, _NewStatus);

			int retval = 0;
			bool done = false;
			int retryCt = 0;

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.UpdateAllLettersStatusAsUser", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@UserID", SqlDbType.VarChar, _UserID);
					cmd.AddParameter("@StatusID", SqlDbType.Int, (int)_CurrentStatus);
					cmd.AddParameter("@NewStatusID", SqlDbType.Int, (int)_NewStatus);

					cmd.AddParameter("@FilterReference", SqlDbType.VarChar, _sFilterReference);
					cmd.AddParameter("@FilterPerson", SqlDbType.VarChar, _sFilterPerson);
					cmd.AddParameter("@FilterPostcode", SqlDbType.VarChar, _sFilterPostcode);
					cmd.AddParameter("@FilterDate", SqlDbType.VarChar, _sFilterDate);

					cmd.Parameters.Add(new SqlParameter("@retval", SqlDbType.Int));
					cmd.Parameters["@retval"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					// The count is the procedure's RETURN value. A NULL would make int.Parse throw
					// a FormatException, which is not retried.
					retval = int.Parse(cmd.Parameters["@retval"].Value.ToString());
					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - returns {0}", retval);
			return (retval);
		}

		/// <summary>
		/// This function updates all the given letters matching the given criteria, setting the given new status, as an administrator.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <returns>The number of letters updated.</returns>
		public int UpdateAllMatchingLettersStatus(char _cType, int TemplateID, int OutputID, DbaseUtils.LetterStatus _CurrentStatus, DbaseUtils.LetterStatus _NewStatus, string _sFilterReference, string _sFilterPerson, string _sFilterPostcode, string _sFilterDate)
		{
			FenveviaTracer.Trace("([_cType={0}], TemplateID={1}, OutputID={2}, CurrentStatus={3}, NewStatus={4})", _cType, TemplateID, OutputID, _CurrentStatus, _NewStatus);

			int retval = 0;
			bool done = false;
			int retryCt = 0;

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.UpdateAllLettersStatusAsAdmin", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@Type", SqlDbType.Char, _cType);
					cmd.AddParameter("@TemplateID", SqlDbType.Int, TemplateID);
					cmd.AddParameter("@OutputID", SqlDbType.Int, OutputID);

					cmd.AddParameter("@StatusID", SqlDbType.Int, (int)_CurrentStatus);
					cmd.AddParameter("@NewStatusID", SqlDbType.Int, (int)_NewStatus);

					cmd.AddParameter("@FilterReference", SqlDbType.VarChar, _sFilterReference);
					cmd.AddParameter("@FilterPerson", SqlDbType.VarChar, _sFilterPerson);
					cmd.AddParameter("@FilterPostcode", SqlDbType.VarChar, _sFilterPostcode);
					cmd.AddParameter("@FilterDate", SqlDbType.VarChar, _sFilterDate);

					cmd.Parameters.Add(new SqlParameter("@retval", SqlDbType.Int));
					cmd.Parameters["@retval"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					retval = int.Parse(cmd.Parameters["@retval"].Value.ToString());
					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - returns {0}", retval);
			return (retval);
		}

		/// <summary>
		/// Returns the ID or zero for the specified output name
		/// </summary>
		public int GetOutputIDFromOutputName(string _sName)
		{
			// This returns 0 when no row matches. The call is made once and errors reach the
			// caller.
			int outputID = 0;
			FenveviaTracer.Trace("(sName='{0}'", _sName);

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetOutputID", Connection);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@Name", SqlDbType.VarChar, _sName);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
					outputID = int.Parse(r["OutputID"].ToString());
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns ID={0}", outputID);
			return (outputID);
		}
		/// <summary>
		/// Returns the OutputID (or zero if a suitable one isn't found) for the given LetterInfo properties.
		/// </summary>
		public int GetAutoSelectedOutputID(FenveviaWebLetterInfo _WLI, int _TotalSheetsRequired = 0)
		{
			int retval = 0;

			FenveviaTracer.Trace("(_WLI={0})", _WLI);
			bool done = false;
			int retryCt = 0;
			SqlCommand cmd = null;

			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				SqlDataReader r = null;
				try
				{
					cmd = new SqlCommand("dbo.AutoSelectOutput", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@OrgID", SqlDbType.Int, _WLI.OrganisationID);
					cmd.AddParameter("@Paper", SqlDbType.Int, _WLI.Paper.IntValue);
					// A _TotalSheetsRequired of 0 means _WLI.RequiredSheets is sent instead.
					cmd.AddParameter("@SheetCount", SqlDbType.Int, (_TotalSheetsRequired == 0) ? _WLI.RequiredSheets : _TotalSheetsRequired);
					cmd.AddParameter("@FirstSecond", SqlDbType.Bit, _WLI.FirstClass);
					cmd.AddParameter("@ColourMono", SqlDbType.Bit, _WLI.Colour);

					cmd.Parameters.Add(new SqlParameter("@ReturnOutputID", SqlDbType.Int));
					cmd.Parameters["@ReturnOutputID"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					// The chosen ID comes back as the RETURN value; 0 means no suitable output was
					// found.
					retval = int.Parse(cmd.Parameters["@ReturnOutputID"].Value.ToString());
					done = true;
				}
				catch (SqlException ex)
				{
					if (r != null)
					{
						r.Close();
						r = null;
					}
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
				finally
				{
					if (r != null)
						r.Close();
				}
			}

			FenveviaTracer.Trace("() - returns OutputID={0}", retval);
			return (retval);
		}

		/// <summary>
		/// Update the given letter's status and output queue using its OutputID.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <param name="_LI">Contains LetterInfo.ID, OutputID and Status.</param>
		public void SetStatusAndOutputQueue(FenveviaLetterInfo _LI)
		{
			FenveviaTracer.Trace("(_LI={0})", _LI);

			bool done = false;
			int retryCt = 0;

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.SetStatusAndOutputQueue", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LI.ID);
					cmd.AddParameter("@NewOutputID", SqlDbType.Int, _LI.OutputID);
					cmd.AddParameter("@NewStatusID", SqlDbType.Int, (int)_LI.Status);

					cmd.Parameters.Add(new SqlParameter("@returnValue", SqlDbType.Int));
					cmd.Parameters["@returnValue"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}
		/// <summary>
		/// This function updates all the given letters in the DB by setting the given output ID and the letter's string ID, given that the letter isn't already in a downstream ID.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public void UpdateLettersStatusAndOutput(FenveviaLetterInfo[] _aLetters, DbaseUtils.LetterStatus _newStatus, int _newOutput)
		{
			FenveviaTracer.Trace("([LetterCount={0}])", _aLetters.Length);

			bool done = false;
			int retryCt = 0;

			string allLettersInXml = GetLetterIDsAsXmlParameter(_aLetters, false);

			SqlCommand cmd = null;
			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.UpdateLettersStatusAndOutputXml", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AllIdXml", SqlDbType.VarChar, allLettersInXml);

					cmd.AddParameter("@NewStatusID", SqlDbType.Int, (int)_newStatus);
					cmd.AddParameter("@NewOutputID", SqlDbType.Int, _newOutput);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}
		/// <summary>
		/// Returns the TemplateID or zero if no template can be found with that name for the given organisation.
		/// </summary>
		public int GetTemplateIDFromTitle(string _sName, int _OrgID)
		{
			// This returns 0 when no row matches. The call is made once and errors reach the
			// caller.
			int templateID = 0;
			FenveviaTracer.Trace("(sName='{0}', _OrgID={1})", _sName, _OrgID);

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetTemplateByTitle", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@Title", SqlDbType.VarChar, _sName);
				cmd.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
					templateID = r.SafeInt("TemplateID");
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns ID={0}", templateID);
			return (templateID);
		}
		/// <summary>
		/// Returns the BackgroundID, zero (indicating 'no background') or minus one (indicating the named background has not been assigned to the organisation).
		/// </summary>
		public int GetBackgroundIDFromName(string _sName, int _OrgID)
		{
			// This starts at 0, so a missing row gives the 'no background' value; -1 can only come
			// from the procedure.
			int backgroundID = 0;
			FenveviaTracer.Trace("(sName='{0}, OrgID={1})", _sName, _OrgID);

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetBackgroundByName", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@Name", SqlDbType.VarChar, _sName);
				cmd.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
					backgroundID = r.SafeInt("BackgroundID");
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns ID={0}", backgroundID);
			return (backgroundID);
		}

		/// <summary>
		/// Returns the UserID or zero if no user exists with the name within the organisation.
		/// </summary>
		/// <param name="_sUserName">The User's name</param>
		/// <param name="_OrgID">The user's organisation ID (e.g. 55)</param>
		/// <param name="_bActive">If user is found then this boolean gets set to true is the user is active and false otherwise. No affect if user isn't found.</param>
		/// <returns>The User's unique ID or 0.</returns>
		public int GetUserIDFromUserName(string _sUserName, int _OrgID, ref bool _bActive)
		{
			// _bActive is written only when a row is found, so callers must set it beforehand.
			int userID = 0;
			FenveviaTracer.Trace("(_sUserName='{0}', _OrgID={1})", _sUserName, _OrgID);

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetUserIDbyUserName", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@UserName", SqlDbType.VarChar, _sUserName);
				cmd.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
				{
					userID = r.SafeInt("UserID");
					_bActive = r.SafeBool("Active");
				}
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns ID={0}", userID);
			return (userID);
		}

		/// <summary>
		/// This function returns an array of all custom data for the given letter:
		/// [0], [1] and beyond will contain information given by the storing application.
		/// If the letter is not found for the current user the an empty array is returned.
		/// </summary>
		public string[] GetCustomData(long _LetterID)
		{
			FenveviaTracer.Trace("(LetterID={0})", _LetterID);
			List<string> l = new List<string>();

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetLetterCustomData", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LetterID);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
				{
					// Columns CustomDataField1 onwards map to indexes 0 onwards.
					for (int i = 0; i < DbaseUtils.MAX_CUSTOM_DATA_FIELDS; i++)
						l.Add(r.SafeString("CustomDataField" + (i + 1)));
				}

				//remove unused entries
				for (int i = l.Count - 1; i >= 0; i--)
				{
					// Only trailing empty entries are removed; blanks in the middle keep their
					// slot. For example, [a, "", b, "", ""] becomes [a, "", b]. A missing row
					// gives an empty array.
					if (l[i].IsEmpty() == false) break;
					l.RemoveAt(i);
				}
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns [{0}] items", l.Count);
			return (l.ToArray());
		}

		/// <summary>
		/// This function adds or updates user-defined data to the letters table for later reference outside of PostedIt.
		/// This function does not retry if the associated stored procedure is in deadlock.
		/// </summary>
		/// <param name="_asCustomData">Up to 10 description strings of the LetterID given.</param>
		/// <param name="_LetterID">The reference LetterInfo.ID.</param>
		public void AddOrUpdateCustomData(string[] _asCustomData, long _LetterID)
		{
			// There is no retry, so a SqlException from ExecuteNonQuery reaches the caller.
			// Entries past MAX_CUSTOM_DATA_FIELDS are ignored, and fields beyond
			// _asCustomData.Length are not sent.
			FenveviaTracer.Trace("([_asCustomData={0}], _LetterID={1})", _asCustomData.Length, _LetterID);

			SqlCommand cmd = new SqlCommand("dbo.AddOrUpdateLetterCustomData", Connection);
			cmd.CommandType = CommandType.StoredProcedure;

			cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LetterID);
			for (int i = 0; i < Math.Min(_asCustomData.Length, DbaseUtils.MAX_CUSTOM_DATA_FIELDS); i++)
				cmd.AddParameter("@CustomDataField" + (i + 1), SqlDbType.VarChar, _asCustomData[i]);

			FenveviaTracer.Trace(cmd);
			cmd.ExecuteNonQuery();

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Flags the given letter as returned and assigns the returned status based on UserStatusID.
		/// This function will retry if the associated stored procedure is in deadlock.
		/// </summary>
		public void FlagLetterAsReturned(long _LetterID, DbaseUtils.UserStatus _UserStatusID, DbaseUtils.LetterReturnCodes _returnCode)
		{
			FenveviaTracer.Trace("(_LetterID={0}, UserStatusID={1}, _returnCode={2})", _LetterID, _UserStatusID.ToString(), _returnCode);

			bool done = false;
			int retryCt = 0;
			SqlCommand cmd = null;

			while (done == false && retryCt < MAX_SQL_RETRIES)
			{
				try
				{
					cmd = new SqlCommand("dbo.FlagLetterAsReturned", Connection);
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@AdminLevel", SqlDbType.Int, (int)_UserStatusID);
					cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LetterID);
					cmd.AddParameter("@ReturnCode", SqlDbType.Int, (int)_returnCode);

					FenveviaTracer.Trace(cmd);
					cmd.ExecuteNonQuery();

					done = true;
				}
				catch (SqlException ex)
				{
					WaitAndRetry(ex, ref retryCt, cmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// This function returns an array of operational key settings in a single formatted string.
		/// </summary>
		/// <returns>An array of arrays of strings, where [n] is broken down into:<code>
		/// [n][0] System option index (same as element index [n])
		/// [n][1] System option name (32 chars max)
		/// [n][2] System option posting deadline (19 chars format '23:59:59' or empty)
		/// [n][3] Base price for pennies.HH
		/// [n][4] Base FirstClass premium for pennies.HH
		/// [n][5] Base LargeLetter premium for pennies.HH
		/// [n][6] Sheet price for pennies.HH
		/// [n][7] Mono print price for pennies.HH
		/// [n][8] Colour print price for pennies.HH
		/// </code>
		/// In all cases prices are given in pence, including the decimal which means:
		/// '5250' == £5.25 and '15999.76' == £159.9976
		/// If key settings can't be retrieved then the array returned will contain zero elements.
		/// </returns>
		public string[] GetSystemOptions()
		{
			FenveviaTracer.Trace("()");
			List<string> l = new List<string>();

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.GetSystemOptions", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				while (r.Read())
				{
					// Each row becomes nine '~'-separated fields in the order SetSystemOptions
					// reads them, so RecordName and PostingDeadline must not contain '~'. Prices
					// use '0.####', which keeps up to four decimals and drops trailing zeros:
					// 5250.5000 gives '5250.5', and NULL gives ''.
					l.Add(string.Format("{0}~{1}~{2}~{3}~{4}~{5}~{6}~{7}~{8}"
						, r.SafeInt("RecordID")
						, r.SafeString("RecordName")
						, r.SafeString("PostingDeadline")
						, r["BasePrice"] != DBNull.Value ? decimal.Parse(r["BasePrice"].ToString()).ToString("0.####") : ""
						, r["FirstClassPremium"] != DBNull.Value ? decimal.Parse(r["FirstClassPremium"].ToString()).ToString("0.####") : ""
						, r["LargeLetterPremium"] != DBNull.Value ? decimal.Parse(r["LargeLetterPremium"].ToString()).ToString("0.####") : ""
						, r["SheetPrice"] != DBNull.Value ? decimal.Parse(r["SheetPrice"].ToString()).ToString("0.####") : ""
						, r["MonoPrice"] != DBNull.Value ? decimal.Parse(r["MonoPrice"].ToString()).ToString("0.####") : ""
						, r["ColourPrice"] != DBNull.Value ? decimal.Parse(r["ColourPrice"].ToString()).ToString("0.####") : ""
					));
				}
			}
			catch(Exception ex)
			{
				// Any failure is logged and swallowed, so the result may hold only the rows read
				// before it, or none.
				FenveviaTracer.Error(ex);
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns {0} items", l.Count);
			return (l.ToArray());
		}

		/// <summary>
		/// This function sets some operational key settings in the system options table.
		/// </summary>
		/// <returns>The number of records affected (generally      1 for success, otherwise check RETURN codes in SQL SP).</returns>
		public int SetSystemOptions(string _sRecord, FenveviaDatabase.SystemOptionsOp _op)
		{
			int retval = 0;
			FenveviaTracer.Trace("(_sRecord='{0}')", _sRecord);

			try
			{
				// This needs at least nine parts. A missing part, a non-numeric ID or an empty
				// price (as GetSystemOptions writes for NULL) throws, is logged, and the method
				// returns 0.
				string[] arr = _sRecord.Split('~');

				SqlCommand cmd = new SqlCommand("dbo.UpdateSystemOptions", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@Operation", SqlDbType.Int, (int)_op);
				cmd.AddParameter("@RecordId", SqlDbType.Int, int.Parse(arr[0]));
				cmd.AddParameter("@RecordName", SqlDbType.VarChar, arr[1]);
				cmd.AddParameter("@PostingDeadline", SqlDbType.VarChar, arr[2]);
				cmd.AddParameter("@BasePrice", SqlDbType.Decimal, decimal.Parse(arr[3]));
				cmd.AddParameter("@FirstClassPremium", SqlDbType.Decimal, decimal.Parse(arr[4]));
				cmd.AddParameter("@LargeLetterPremium", SqlDbType.Decimal, decimal.Parse(arr[5]));
				cmd.AddParameter("@SheetPrice", SqlDbType.Decimal, decimal.Parse(arr[6]));
				cmd.AddParameter("@MonoPrice", SqlDbType.Decimal, decimal.Parse(arr[7]));
				cmd.AddParameter("@ColourPrice", SqlDbType.Decimal, decimal.Parse(arr[8]));
				cmd.Parameters.Add(new SqlParameter("@retVal", SqlDbType.Int));
				cmd.Parameters["@retVal"].Direction = ParameterDirection.ReturnValue;

				FenveviaTracer.Trace(cmd);
				cmd.ExecuteNonQuery();
				// The direct cast needs the RETURN value to be an int; otherwise the error is
				// logged and 0 is returned.
				retval = (int)cmd.Parameters["@retVal"].Value;
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
			}

			FenveviaTracer.Trace("() - returns {0}", retval);
			return (retval);
		}

		/// <summary>
		/// This function returns a dictionary of OrganisationIDs and their associated names for the sake of lookups.
		/// Use this function instead of the standard GetOrganisations() either if you need a fast lookup of organisation names otherwise the customer's own local ID as set in the organisation table.
		/// </summary>
		public Dictionary<int, string> GetOrganisationNames()
		{
			FenveviaTracer.Trace("()");
			Dictionary<int, string> o = new Dictionary<int, string>();

			// SuperAdmin is passed as the admin level. An ID returned twice makes Dictionary.Add
			// throw.
			FenveviaOrganisationInfo[] orgs = GetOrganisations(DbaseUtils.UserStatus.SuperAdmin);
			foreach (FenveviaOrganisationInfo o2 in orgs)
				o.Add(o2.ID, o2.Name);

			FenveviaTracer.Trace("() - returns [{0}] orgs", o.Count);
			return (o);
		}
		/// <summary>
		/// This function returns a dictionary of EnvelopeIDs and their associated names for the sake of lookups.
		/// Use this function instead of the standard GetEnvelopesAll() either if you need a fast lookup of envelope names otherwise their customer's own local ID as set in the Envelopes table.
		/// </summary>
		public Dictionary<int, string> GetEnvelopeNames()
		{
			FenveviaTracer.Trace("()");
			Dictionary<int, string> o = new Dictionary<int, string>();

			// Organisation ID 1 is passed with SuperAdmin. An ID returned twice makes
			// Dictionary.Add throw.
			FenveviaEnvelopeInfo[] envs = GetEnvelopesAll(1, DbaseUtils.UserStatus.SuperAdmin);
			foreach (FenveviaEnvelopeInfo e in envs)
				o.Add(e.ID, e.Name);

			FenveviaTracer.Trace("() - returns [{0}] orgs", o.Count);
			return (o);
		}

		/// <summary>
		/// This function returns TRUE or FALSE depending on whether there is a letter with the letterID provided belongs to either the organisation or the belongs to the user given.
		/// </summary>
		public bool IsViewingUserValidForLetter(long _LetterID, int _UserID, DbaseUtils.UserStatus _UserStatusID)
		{
			bool retval = false;
			FenveviaTracer.Trace("(_LetterID={0}, UserID={1}, UserStatusID={2})", _LetterID, _UserID, _UserStatusID.ToString());

			SqlDataReader r = null;
			try
			{
				SqlCommand cmd = new SqlCommand("dbo.IsViewingUserValidForLetter", Connection);
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@ViewingUserID", SqlDbType.Int, _UserID);
				cmd.AddParameter("@ViewingUserStatusID", SqlDbType.Int, (int)_UserStatusID);
				cmd.AddParameter("@LetterID", SqlDbType.BigInt, _LetterID);

				FenveviaTracer.Trace(cmd);
				r = cmd.ExecuteReader();
				if (r.Read())
				{
					// The cast needs UniqueID to be a bigint. The result is true only when the
					// returned ID equals _LetterID, and any error or missing row gives false.
					long luniqueID = (long)r["UniqueID"];
					if (luniqueID == _LetterID)
						retval = true;
				}
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				if (r != null)
					r.Close();
			}

			FenveviaTracer.Trace("() - returns {0}", retval);
			return (retval);
		}

		#region Static helper functions

		/// <summary>
		/// This utility generates the standard XML format shared for any function that need to talk to the sc-side processing functions.
		/// This XML takes a form similar to:<code>
		/// "<?xml version='1.0'?><uids><uid>{0}</uid><uid hash='{1}'>{2}</uid>...<uid>{n}</uid></uids>";
		/// </code>
		/// </summary>
		public string GetLetterIDsAsXmlParameter(FenveviaLetterInfo[] _aLI, bool _bAddHashAsAttribute = false)
		{
			// An empty _aLI gives a document with an empty uids element. IDs and hashes are
			// written with ToString and are not XML-escaped.
			StringBuilder str = new StringBuilder("<?xml version=\"1.0\"?><uids>");

			foreach (FenveviaLetterInfo id in _aLI)
			{
				// With _bAddHashAsAttribute set, each uid also carries CombineHash as a hash
				// attribute, as UpdateLetters sends when archiving.
				if (_bAddHashAsAttribute)
					str.Append(string.Format("<uid hash=\"{0}\">{1}</uid>", id.CombineHash.ToString(), id.ID.ToString()));
				else
					str.Append("<uid>" + id.ID.ToString() + "</uid>");
			}

			str.Append("</uids>");
			return (str.ToString());
		}

		/// <summary>
		/// This helper function called by the stored procedure wrapper functions sleeps for a defined amount of time, increments the retry counter, and if need be, rethrows the exception to the caller (with more information included too – and logs the exception in the DB)
		/// If the ref _RetryCt exceeds 22 then an exception is thrown.
		/// If the ref _RetryCt exceeds 8 then the thread sleeps for LONG_RETRY_WAIT ms.
		/// If the ref _RetryCt exceeds 4 then the thread sleeps for SHORT_RETRY_WAIT ms.
		/// </summary>
		/// <param name="_ex">The exception returned from executing SQL calls</param>
		/// <param name="_RetryCt">Calling code's retry count (incremented by this function)</param>
		/// <param name="_sCmdName">SQL command name from cmd.CommandText</param>
		public static void WaitAndRetry(Exception _ex, ref int _RetryCt, string _sCmdName)
		{
			FenveviaTracer.Trace("() - dbo.{0} failed after {1} tries:{2}", _sCmdName, _RetryCt, _ex.Message);

			// With _RetryCt starting at 0, failures 1 to 4 retry at once, 5 to 8 after 50 ms, and
			// 9 to 22 after 500 ms. The 23rd failure throws, so one call makes at most 23 attempts
			// and sleeps 7.2 s in total (4×50 + 14×500 ms).
			_RetryCt++;
			if (_RetryCt > 22) // after it's been tried 22 times and we hope so much one final time
			{
				FenveviaTracer.Error(_ex);
				// The thrown Exception wraps the SqlException as InnerException, so callers that
				// catch SqlException will not see it.
				throw new Exception(string.Format("dbo.{0} failed after {1} tries:{2}", _sCmdName, _RetryCt, _ex.Message), _ex);
			}
			else if (_RetryCt > 8)
				Thread.Sleep(FenveviaDatabase.LONG_RETRY_WAIT);
			else if (_RetryCt > 4)
				Thread.Sleep(FenveviaDatabase.SHORT_RETRY_WAIT);
		}

		#endregion

		#region Static enumerations
		/// <summary>
		/// Enumeration if options for the UpdateSystemOptions call: either update one or more existing records or mark a record as deleted
		/// </summary>
		public enum SystemOptionsOp
		{
			Update = 0,
			Delete = 1
		}
		#endregion
		#region Static constants
		/// <summary>
		/// The callers' loop guard never stops retrying, because WaitAndRetry throws once the count
		/// passes 22, before it can reach 24.
		/// </summary>
		public const int MAX_SQL_RETRIES = 24;
		public const int SHORT_RETRY_WAIT = 50;
		public const int LONG_RETRY_WAIT = 500;
		#endregion

		private FenveviaDatabase()
		{
			// The constructor is private, so Open is the only way to get an instance. Construction
			// throws ConfigurationErrorsException when no connection string is configured.
			FenveviaConfigSettings cs = new FenveviaConfigSettings(null);
			m_sConnectionString = cs.SqlConnection;
			if (m_sConnectionString.IsEmpty())
				throw new System.Configuration.ConfigurationErrorsException(Raldator.LibUtils.Properties.Resources.DbaseUtils_Web_Config_No_Connection_String);
		}
		private void Close()
		{
			// This tolerates a connection that is already closed. Connection is null afterwards,
			// so commands built on it will fail.
			if (Connection != null && Connection.State != ConnectionState.Closed)
				Connection.Close();
			Connection = null;
		}

		/// <summary>
		/// Callers may build their own commands on this connection; it is null after Close.
		/// </summary>
		public SqlConnection Connection{ get; private set; }

		private string m_sConnectionString;
	}
}
