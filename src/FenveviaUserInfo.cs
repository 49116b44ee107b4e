/*
 * Holds one user's profile and letter counts, and moves them to and from the database through
 * stored procedures. LoadFromDbase, GetAdminUserForOrganisation and
 * AuthenticateUserAndCreateSession all read their rows through LoadFromReader. SaveToDbase writes
 * the profile back and takes the ID that the procedure returns. The web subclass signs a user in:
 * LookupUser checks the credentials against a DLL loaded at run time and creates or refreshes the
 * local user. The session is then filled from the local authentication procedure. Methods that
 * call procedures take an open FenveviaDatabase, except the two that open and close their own.
 */
using System;
using System.Data.SqlClient;
using System.Data;   

namespace Raldator.LibUtils
{
	public class FenveviaUserInfo
	{
		/// <summary>
		/// Letter totals by state, filled by GetletterCounts. Slots 1 to 6 back the six count
		/// properties, with Archived at 4 and OutputAssigned at 5, so the indexes do not follow the
		/// order in which the properties are declared.
		/// </summary>
		private int[] m_aLetterCounts;

		public FenveviaUserInfo(int _UserID, int _OrgID)
		{
			ID = _UserID;
			OrganisationID = _OrgID;
			FailedLogonAttempts = 0;
			m_aLetterCounts = new int[10];
			Array.Clear(m_aLetterCounts, 0, m_aLetterCounts.Length);
		}

		/// <summary>
		/// Leaves ID at 0, so a later LoadFromDbase first resolves the ID from UserName within the
		/// given organisation.
		/// </summary>
		public FenveviaUserInfo(string _sUserName, int _OrgID = 0)
			: this(0, _OrgID)
		{
			UserName = _sUserName;
		}

		/// <summary>
		/// OrganisationName, LastVisit and the letter counts are not set here; only the database
		/// reads fill them.
		/// </summary>
		public FenveviaUserInfo(int _UserID, int _OrgID, bool _bActive, string _sUserName, string _sPassword, DbaseUtils.UserStatus _UserStatusID, string _sFirstname, string _sLastName, string _sJobTitle, string _sTelephone, string _sMobile, string _sEmail, DateTime _dtStartDate, string _sSignatureImage)
			: this(_UserID, _OrgID)
		{
			UserName = _sUserName;
			Active = _bActive;
			StatusID = _UserStatusID;
			Password = _sPassword;
			FirstName = _sFirstname;
			LastName = _sLastName;
			JobTitle = _sJobTitle;
			Telephone = _sTelephone;
			Mobile = _sMobile;
			Email = _sEmail;
			StartDate = _dtStartDate;
			SignatureImage = _sSignatureImage;
		}

		public int ID { get; set; }

		public bool Active { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public DbaseUtils.UserStatus StatusID { get; set; }

		public string OrganisationName { get; set; }

		public int OrganisationID { get; set; }

		public string JobTitle { get; set; }

		public string Telephone { get; set; }

		public string Mobile { get; set; }

		public string Email { get; set; }

		public string SignatureImage { get; set; }

		public DateTime StartDate { get; set; }

		public DateTime LastVisit { get; set; }

		public int FailedLogonAttempts { get; set; }

		/// <summary>
		/// These getters read 0 until GetletterCounts has found a row.
		/// </summary>
		public int PendingLetters { get { return m_aLetterCounts[1]; } }

		public int DraftLetters { get { return m_aLetterCounts[2]; } }

		public int QueuedLetters { get { return m_aLetterCounts[3]; } }

		public int OutputAssignedLetters { get { return m_aLetterCounts[5]; } }

		public int ArchivedLetters { get { return m_aLetterCounts[4]; } }

		public int ReturnedLetters { get { return m_aLetterCounts[6]; } }

		public override string ToString()
		{
			return UserName;
		}

		/// <summary>
		/// Loads this user's details by ID, using the caller's status and an optional viewing user
		/// as procedure parameters. If no ID can be found, nothing is read and the properties keep
		/// their current values.
		/// </summary>
		public void LoadFromDbase(DbaseUtils.UserStatus _CallingUserStatusID, FenveviaDatabase _dBase, int _ViewingUserID = 0)
		{
			FenveviaTracer.Trace("(_CallingUserStatusID={0})", _CallingUserStatusID.ToString());

			// When only a name is known, the ID is looked up first. A result of 0 skips the load
			// below.
			if (ID == 0 && UserName.NotEmpty())
			{
				bool bCanListOtherOrgs = false;
				ID = _dBase.GetUserIDFromUserName(UserName, OrganisationID, ref bCanListOtherOrgs);
			}

			if (ID != 0)
			{
				bool bDone = false;
				int iRetryCount = 0;

				SqlCommand sqlCmd = null;
				// The loop ends on the first pass that completes, or once the retry count reaches
				// MAX_SQL_RETRIES. The count changes only through the ref argument to
				// WaitAndRetry.
				while (!bDone && iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES)
				{
					// The command is rebuilt on each pass, so every retry starts from a fresh
					// parameter set.
					sqlCmd = new SqlCommand("dbo.GetUserDetails", _dBase.Connection);
					sqlCmd.CommandType = CommandType.StoredProcedure;
					sqlCmd.Parameters.AddParameter("@UserID", SqlDbType.Int, ID);
					sqlCmd.Parameters.AddParameter("@AdminLevel", SqlDbType.Int, (int)_CallingUserStatusID);
					sqlCmd.Parameters.AddParameter("@ViewingUserID", SqlDbType.Int, _ViewingUserID);

					SqlDataReader _sqlReader = null;
					try
					{
						FenveviaTracer.Trace(sqlCmd);
						_sqlReader = sqlCmd.ExecuteReader();
						// If the procedure returns no row, bDone is still set, so an empty result
						// is not retried and the properties stay as they were.
						if (_sqlReader.Read())
						{
							LoadFromReader(_sqlReader);
						}

						bDone = true;
					}
					catch (SqlException sqlEx)
					{
						// The reader is closed before the wait and retry, because a connection can
						// hold only one open reader. Setting it to null stops the finally block
						// from closing it a second time.
						if (_sqlReader != null)
						{
							_sqlReader.Close();
							_sqlReader = null;
						}

						FenveviaDatabase.WaitAndRetry(sqlEx, ref iRetryCount, sqlCmd.CommandText);
					}
					finally
					{
						if (_sqlReader != null) _sqlReader.Close();
					}
				}
			}

			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Copies one result row into the properties. The Password, StartDate and
		/// FailedLogonAttempts columns are optional and fall back to "", DateTime.MinValue and 0,
		/// so rows from the different user procedures can share this reader.
		/// </summary>
		public void LoadFromReader(SqlDataReader _sqlReader)
		{
			try
			{
				ID = _sqlReader.SafeInt("UserID");
				UserName = _sqlReader.SafeString("UserName");
				Password = (_sqlReader.HasColumn("Password")) ? _sqlReader.SafeString("Password") : "";
				FirstName = _sqlReader.SafeString("FirstName");
				LastName = _sqlReader.SafeString("LastName");
				Active = _sqlReader.SafeBool("Active");
				StatusID = (DbaseUtils.UserStatus)_sqlReader.SafeInt("UserStatusID");
				Email = _sqlReader.SafeString("Email");
				OrganisationName = _sqlReader.SafeString("OrganisationName");
				OrganisationID = _sqlReader.SafeInt("OrganisationID");
				JobTitle = _sqlReader.SafeString("JobTitle");
				Telephone = _sqlReader.SafeString("Telephone");
				Mobile = _sqlReader.SafeString("Mobile");
				SignatureImage = _sqlReader.SafeString("SignatureImage");
				StartDate = (_sqlReader.HasColumn("StartDate")) ? _sqlReader.SafeDateTime("StartDate") : DateTime.MinValue;
				LastVisit = _sqlReader.SafeDateTime("LastVisit");
				FailedLogonAttempts = (_sqlReader.HasColumn("FailedLogonAttempts")) ? _sqlReader.SafeInt("FailedLogonAttempts") : 0;
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
		}

		/// <summary>
		/// Refreshes the letter totals for this user and organisation. Errors are logged, not
		/// thrown.
		/// </summary>
		public void GetletterCounts(DbaseUtils.UserStatus _CallingUserStatusID, FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("(_CallingUserStatusID={0})", _CallingUserStatusID.ToString());

			SqlDataReader _dataReader = null;

			try
			{
				SqlCommand sqlCmd = new SqlCommand("dbo.GetTotalLettersByUser", _dBase.Connection);
				sqlCmd.CommandType = CommandType.StoredProcedure;
				sqlCmd.Parameters.AddParameter("@UserID", SqlDbType.Int, ID);
				sqlCmd.Parameters.AddParameter("@AdminLevel", SqlDbType.Int, (int)_CallingUserStatusID);
				sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
				
				FenveviaTracer.Trace(sqlCmd);
				_dataReader = sqlCmd.ExecuteReader();
				if (_dataReader.Read())
				{
					// The array is cleared only when a row arrives. With no row, or with an error,
					// the previous totals stay.
					Array.Clear(m_aLetterCounts, 0, m_aLetterCounts.Length);
					m_aLetterCounts[1] = _dataReader.SafeInt("Pending");
					m_aLetterCounts[2] = _dataReader.SafeInt("Draft");
					m_aLetterCounts[3] = _dataReader.SafeInt("Queued");
					m_aLetterCounts[5] = _dataReader.SafeInt("OutputAssigned");
					m_aLetterCounts[4] = _dataReader.SafeInt("Archived");
					m_aLetterCounts[6] = _dataReader.SafeInt("Returned");
				}
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				if (_dataReader != null) _dataReader.Close();
			}

			// The traced values appear in the same order as the properties: pending, draft,
			// queued, output assigned, archived, returned.
			FenveviaTracer.Trace("() - return {0},{1},{2},{3},{4},{5}", m_aLetterCounts[1], m_aLetterCounts[2], m_aLetterCounts[3], m_aLetterCounts[5], m_aLetterCounts[4], m_aLetterCounts[6]);
		}

		/// <summary>
		/// Sends every profile field with the current ID, replaces ID with the procedure's return
		/// value and returns it. If all retries fail, ID is left unchanged and that old value is
		/// returned.
		/// </summary>
		public int SaveToDbase(FenveviaDatabase _dBase, int _MaxLicensedUsers=5)
		{
			FenveviaTracer.Trace("()");

			bool bDone = false;
			int iRetryCount = 0;

			SqlCommand sqlCmd = null;
			while (!bDone && iRetryCount < FenveviaDatabase.MAX_SQL_RETRIES)
			{
				try
				{
					sqlCmd = new SqlCommand("dbo.AddOrUpdateUserDetails", _dBase.Connection);
					sqlCmd.CommandType = CommandType.StoredProcedure;
					sqlCmd.Parameters.AddParameter("@UserID", SqlDbType.Int, ID);
					sqlCmd.Parameters.AddParameter("@Active", SqlDbType.Bit, Active);
					sqlCmd.Parameters.AddParameter("@UserName", SqlDbType.VarChar, UserName);
					sqlCmd.Parameters.AddParameter("@Password", SqlDbType.VarChar, Password);
					sqlCmd.Parameters.AddParameter("@FirstName", SqlDbType.VarChar, FirstName);
					sqlCmd.Parameters.AddParameter("@LastName", SqlDbType.VarChar, LastName);
					sqlCmd.Parameters.AddParameter("@UserStatusID", SqlDbType.Int, (int)StatusID);
					sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
					sqlCmd.Parameters.AddParameter("@JobTitle", SqlDbType.VarChar, JobTitle);
					sqlCmd.Parameters.AddParameter("@Telephone", SqlDbType.VarChar, Telephone);
					sqlCmd.Parameters.AddParameter("@Mobile", SqlDbType.VarChar, Mobile);
					sqlCmd.Parameters.AddParameter("@Email", SqlDbType.VarChar, Email);

					// DateTime.MinValue marks a start date that was never set, for example when
					// LoadFromReader found no StartDate column. In that case the parameter is left
					// out entirely.
					if (StartDate != DateTime.MinValue)                   
						sqlCmd.Parameters.AddParameter("@StartDate", SqlDbType.DateTime, StartDate);

					sqlCmd.Parameters.AddParameter("@MaxUsers", SqlDbType.Int, _MaxLicensedUsers);

					sqlCmd.Parameters.Add(new SqlParameter("@returnValue", SqlDbType.Int));
					sqlCmd.Parameters["@returnValue"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(sqlCmd);
					sqlCmd.ExecuteNonQuery();
					// The return value is parsed from its string form to get the new or existing
					// user ID.
					ID = int.Parse(sqlCmd.Parameters["@returnValue"].Value.ToString());
					bDone = true;
				}
				catch (SqlException ex)
				{
					// The command is created inside the try, so it is not null here. A failure on
					// the last allowed attempt ends the loop with bDone still false.
					FenveviaDatabase.WaitAndRetry(ex, ref iRetryCount, sqlCmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - returns " + ID);
			return ID;
		}

		/// <summary>
		/// Runs AddAdminAndGuestAccount at SuperAdmin level for the organisation and returns the
		/// procedure's return value. There is no retry loop and no catch, so database errors reach
		/// the caller.
		/// </summary>
		public static int CreateAdminUser(int _OrgID, string _sUserName, string _sPassword, string _sEmail, FenveviaDatabase _dBase)
		{
			// The password is masked in the trace, while the other arguments are logged as given.
			FenveviaTracer.Trace("(_OrgID={0}, _sUserName={1}, _sPassword=******, _sEmail={2})", _OrgID, _sUserName, _sEmail);
			FenveviaUserInfo UserInfo = new FenveviaUserInfo(0, _OrgID);

			UserInfo.UserName = _sUserName;
			UserInfo.Password = _sPassword;
			UserInfo.Active = true;
			UserInfo.Email = _sEmail;

			SqlCommand sqlCmd = new SqlCommand("dbo.AddAdminAndGuestAccount", _dBase.Connection);
			sqlCmd.CommandType = CommandType.StoredProcedure;
			sqlCmd.Parameters.AddParameter("@AdminLevel", SqlDbType.Int, DbaseUtils.UserStatus.SuperAdmin);
			sqlCmd.Parameters.AddParameter("@UserName", SqlDbType.VarChar, _sUserName);
			sqlCmd.Parameters.AddParameter("@Password", SqlDbType.VarChar, _sPassword);
			sqlCmd.Parameters.AddParameter("@Email", SqlDbType.VarChar, _sEmail);
			sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);
			sqlCmd.Parameters.Add(new SqlParameter("@UserID", SqlDbType.Int));
			sqlCmd.Parameters["@UserID"].Direction = ParameterDirection.ReturnValue;

			FenveviaTracer.Trace(sqlCmd);
			sqlCmd.ExecuteNonQuery();

			int iReturn = (int)sqlCmd.Parameters["@UserID"].Value;
			FenveviaTracer.Trace("() - returns {0}", iReturn);
			return iReturn;
		}

		/// <summary>
		/// Opens its own connection, reads the first row the procedure returns, and closes the
		/// connection in every case. It returns null when there is no row or when any error is
		/// logged.
		/// </summary>
		public static FenveviaUserInfo GetAdminUserForOrganisation(int _OrgID)
		{
			FenveviaTracer.Trace("(_OrgID={0})", _OrgID);

			FenveviaUserInfo UserInfo = null;
			FenveviaDatabase dBase = null;

			try
			{
				dBase = FenveviaDatabase.Open();

				SqlCommand sqlCmd = new SqlCommand("dbo.GetAdminUserDetailsFromOrganisation", dBase.Connection);
				sqlCmd.CommandType = CommandType.StoredProcedure;
				sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, _OrgID);

				FenveviaTracer.Trace(sqlCmd);
				SqlDataReader _sqlReader = sqlCmd.ExecuteReader();

				if (_sqlReader.Read())
				{
					// The organisation ID given here is only a starting value; LoadFromReader
					// overwrites it from the row.
					UserInfo = new FenveviaUserInfo(0, _OrgID);
					UserInfo.LoadFromReader(_sqlReader);
				}
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				FenveviaDatabase.Close(dBase);
			}

			FenveviaTracer.Trace("() - returns {0}", UserInfo);
			return UserInfo;
		}
	}

	public class FenveviaWebUserInfo : FenveviaUserInfo
	{
		/// <summary>
		/// Returns true only when the external DLL accepts the name and password. On success, a
		/// user unknown locally is provisioned with a new organisation, group membership, a default
		/// envelope, a category and two templates. A known user is reloaded and saved again. Any
		/// exception, including one partway through provisioning, gives false, and steps already
		/// written are kept.
		/// </summary>
		public static bool LookupUser(FenveviaWebUserInfo _WUI, System.Security.Principal.WindowsIdentity _WindowsID, FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("(_WUI={0})", _WUI);
			bool bRet = false;

			try
			{
				FenveviaConfigSettings myConfig = new FenveviaConfigSettings(null);
				string dllPath = myConfig["CityPostDLLPath"];
				Type myType = null;
				System.Reflection.MethodInfo objMyAuth = null;
				// With no DLL path configured, bRet stays false and the method returns false
				// without touching the database.
				if (dllPath.NotEmpty())
				{
					object objMyClass = LoadExternalDLL.LoadDLL(dllPath, "CityPostAPI.CityPostAPIWrapper", "ReturnCityPostAPIWrapper", ref myType);
					objMyAuth = myType.GetMethod("Authenticate");
					if (objMyClass != null)
					{ 
						// Authenticate is invoked with the name and password, and its result is
						// converted to bool.
						bRet = Convert.ToBoolean(objMyAuth.Invoke(objMyClass, new object[] { _WUI.UserName, _WUI.Password }));
					}
				}

				if (bRet)   // We have a CityPost login 
				{
					bool bCanListOtherOrgs = false;

					// The name is looked up with organisation 0. An ID of 0 means no local user
					// exists yet.
					_WUI.ID = _dBase.GetUserIDFromUserName(_WUI.UserName, 0, ref bCanListOtherOrgs);
					if (_WUI.ID == 0)
					{
						// Email keeps the full name, and UserName is cut to its first 20
						// characters. A 25-character name keeps characters 0 to 19; a 12-character
						// name is kept whole.
						_WUI.Email = _WUI.UserName;
						_WUI.UserName = _WUI.UserName.Substring(0, (_WUI.UserName.Length > 20) ? 20 : _WUI.UserName.Length);
						_WUI.Active = true;
						_WUI.StatusID = DbaseUtils.UserStatus.Administrator;

						FenveviaTracer.Trace("Creating a new organisation for username "+_WUI.UserName);

						// Create New Org
						FenveviaOrganisationInfo oi = new FenveviaOrganisationInfo(0);
						oi.Active = true;
						oi.Name = _WUI.UserName;
						oi.Address = new FenveviaAddressInfo(_WUI.UserName, 0, "", "");

						oi.LetterIndent = 12;
						oi.ArchivePeriod = 60;

						// The new organisation's ID is set on the user before saving, so the user
						// is created in that organisation. The save also sets _WUI.ID, which the
						// membership call below needs.
						_WUI.OrganisationID = oi.SaveToDbase(_dBase, -1);
						_WUI.SaveToDbase(_dBase, -1);

						// Attach it to default groups 
						SqlCommand _sqlCmd = new SqlCommand("dbo.AddOrUpdateGroupMembership", _dBase.Connection);
						_sqlCmd.CommandType = CommandType.StoredProcedure;
						_sqlCmd.Parameters.AddParameter("@UserID", SqlDbType.Int, _WUI.ID);
						_sqlCmd.Parameters.AddParameter("@GroupID", SqlDbType.Int, 1);
						_sqlCmd.Parameters.AddParameter("@AddToGuests", SqlDbType.Bit, 1);
						FenveviaTracer.Trace(_sqlCmd);
						_sqlCmd.ExecuteNonQuery();

						// The envelope and the category are created first because both are passed
						// to each CreateDefaultTemplate call.
						FenveviaEnvelopeInfo _envelope = FenveviaEnvelopeInfo.GetDefaultEnvelope(oi.ID, _WUI.StatusID, _dBase);

						// Create a new default category
						int iCategoryID = FenveviaTemplateInfo.CreateDefaultTemplateCategory(oi.ID, _dBase);

						// get the New templates
						int[] aTemplateIDs = new int[2];
						aTemplateIDs[0] = FenveviaTemplateInfo.CreateDefaultTemplate(oi.ID, FenveviaTemplateInfo.BLANK, _envelope, oi, iCategoryID, _dBase);
						aTemplateIDs[1] = FenveviaTemplateInfo.CreateDefaultTemplate(oi.ID, FenveviaTemplateInfo.DEFAULT, _envelope, oi, iCategoryID, _dBase);

						// Each new template is loaded, has its colour, simplex and first-class
						// flags set, is saved, and is then added to group 1.
						foreach (int templateID in aTemplateIDs)
						{
							FenveviaTemplateInfo oTi = new FenveviaTemplateInfo(templateID, oi.ID);
							oTi.LoadFromDbase(_dBase);
							oTi.AllowColour = true;
							oTi.AllowSimplex = true;
							oTi.AllowFirstClass =false;
							oTi.SaveToDbase(_dBase, true);
							SqlCommand _sqlTGCmd = new SqlCommand("dbo.AddOrUpdateTemplateGroupMembership", _dBase.Connection);
							_sqlTGCmd.CommandType = CommandType.StoredProcedure;
							_sqlTGCmd.Parameters.AddParameter("@TemplateID", SqlDbType.Int, templateID);
							_sqlTGCmd.Parameters.AddParameter("@GroupID", SqlDbType.Int, 1);
							FenveviaTracer.Trace(_sqlTGCmd);
							_sqlTGCmd.ExecuteNonQuery();
							}
					}
					else
					{
						// Ok, it's there - get the user info 
						_WUI.LoadFromDbase(DbaseUtils.UserStatus.Administrator, _dBase);

						// Sync the user details - email might have changed etc
						// However do not set the status  or OrgID
						_WUI.SaveToDbase(_dBase, -1);
					}
				}			
			}
			catch (Exception ex)
			{
				FenveviaTracer.Trace(ex.Message);
				bRet = false;
			}

			FenveviaTracer.Trace(") - returns {0}", bRet);
			return bRet;
		}

		/// <summary>
		/// Name-only base constructor, so ID and OrganisationID start at 0 until a lookup or load
		/// sets them.
		/// </summary>
		public FenveviaWebUserInfo(string _sUsername, string _sPassword)
			: base(_sUsername, 0)
		{
			Password = _sPassword;
		}

		public string DistinguishedName { get; set; }

		/// <summary>
		/// Returns true only when AuthenticateUser returns a row whose FailedLogonAttempts is 0. In
		/// that case the row is loaded and the user's details are copied into the web session.
		/// </summary>
		public bool AuthenticateUserAndCreateSession()
		{
			FenveviaTracer.Trace("()");

			bool bRet = false;
			FenveviaDatabase dBase = null;
			SqlDataReader _sqlReader = null;

			try
			{
				dBase = FenveviaDatabase.Open();

				LookupUser(this, System.Web.HttpContext.Current.User.Identity as System.Security.Principal.WindowsIdentity, dBase);	// a CityPost login is made a local user; the session comes from the local one below

				SqlCommand sqlCmd = new SqlCommand("dbo.AuthenticateUser", dBase.Connection);
				sqlCmd.CommandType = CommandType.StoredProcedure;
				sqlCmd.Parameters.AddParameter("@username", SqlDbType.VarChar, UserName);
				sqlCmd.Parameters.AddParameter("@password", SqlDbType.VarChar, Password);
				sqlCmd.Parameters.AddParameter("@MaxLogonAttempts", SqlDbType.Int, DbaseUtils.MAX_LOGON_ATTEMPTS);
				sqlCmd.Parameters.AddParameter("@LockoutPeriod", SqlDbType.Int, DbaseUtils.LOGON_LOCKOUT_PERIOD);
		
				FenveviaTracer.Trace(sqlCmd);
				_sqlReader = sqlCmd.ExecuteReader();

				// With no row, bRet stays false and no session values are written.
				if (_sqlReader.Read())
				{
					FailedLogonAttempts = _sqlReader.SafeInt("FailedLogonAttempts");
					// A count above MAX_LOGON_ATTEMPTS throws a lockout message that the catch
					// logs, returning false. A count from 1 up to the limit matches neither branch
					// and also returns false, with no session set.
					if (FailedLogonAttempts > DbaseUtils.MAX_LOGON_ATTEMPTS)
					{
						string sAccountLocked = "Maximum number of failed login attempts has been exceeded.  Account is now locked";
						throw new Exception(sAccountLocked);
					}
					else if (FailedLogonAttempts == 0)
					{
						// The same row that supplied FailedLogonAttempts supplies the profile, so
						// ID, organisation and status all come from AuthenticateUser.
						LoadFromReader(_sqlReader);
						bRet = true;

						System.Web.HttpContext.Current.Session["UserID"] = ID;
						System.Web.HttpContext.Current.Session["OrganisationID"] = OrganisationID;
						System.Web.HttpContext.Current.Session["OrganisationName"] = OrganisationName;
						System.Web.HttpContext.Current.Session["UserStatusID"] = (int)StatusID;
						System.Web.HttpContext.Current.Session["UserName"] = UserName;
						System.Web.HttpContext.Current.Session["FirstName"] = FirstName;
						System.Web.HttpContext.Current.Session["LastName"] = LastName;
						System.Web.HttpContext.Current.Session["UserEmail"] = Email;
						System.Web.HttpContext.Current.Session["UserTelephone"] = Telephone;
						System.Web.HttpContext.Current.Session["UserMobile"] = Mobile;
						System.Web.HttpContext.Current.Session["UserJobTitle"] = JobTitle;
						System.Web.HttpContext.Current.Session["SignatureImage"] = SignatureImage;
						System.Web.HttpContext.Current.Session["LastVisit"] = LastVisit.ToYearMonthDayString();
					}
				}

				FenveviaTracer.Trace(System.Web.HttpContext.Current.Session);
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
				bRet = false;
			}
			finally
			{
				// The reader is closed before the connection it uses.
				if (_sqlReader != null) _sqlReader.Close();
				FenveviaDatabase.Close(dBase);
			}

			FenveviaTracer.Trace("() - returns {0}", bRet);
			return bRet;
		}
	}
}
