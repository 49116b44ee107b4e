/*
 * Holds one output selection of an organisation (paper size, first-class and colour flags, output
 * id and order), builds a set of them from posted page values, and stores or deletes them through
 * stored procedures. GetForOrganisation turns each "sel" entry into an instance through the row
 * constructor. SaveToDbase writes one instance with retries, while DeleteForOrganisation removes
 * all of an organisation's rows in a single attempt.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using System.Web;






namespace Raldator.LibUtils {
	public class FenveviaOutputSelection {
		/// <summary>
		/// ID 0 and OutputID 10 are the defaults; the nullable fields start unset so SaveToDbase
		/// can leave them out.
		/// </summary>
		public FenveviaOutputSelection(int _ID, int _OrganisationID) {
			ID = _ID;
			OrganisationID = _OrganisationID;
			PaperIntValue = null;
			FirstClass = null;
			Colour = null;
			OutputID = 10;
		}
		public  FenveviaOutputSelection(int _orgID, string _sPageRow) : this(0, _orgID) {
			OrganisationID = _orgID;

			string [] aVal = _sPageRow.Split(',');
			// A row must hold exactly four comma-separated fields: paper, first class, colour and
			// output. For example "3,,,12" gives PaperIntValue 3, both flags null and OutputID 12;
			// any other field count keeps the defaults.
			if (aVal.Length == 4) {
				PaperIntValue = (aVal[0].NotEmpty() ? aVal[0].jsParseInt() : (Nullable<int>)null);
				FirstClass    = (aVal[1].NotEmpty() ? MyExtensions.IsTrue(aVal[1])        : (Nullable<bool>)null);
				Colour        = (aVal[2].NotEmpty() ? MyExtensions.IsTrue(aVal[2])        : (Nullable<bool>)null);
				OutputID      = (aVal[3].NotEmpty() ? aVal[3].jsParseInt()                :  10);
			}
			
		}
		public int       ID               {get;set;}
		public int       OrganisationID   {get;set;}
		public Nullable<int>  PaperIntValue     {get;set;}
		public Nullable<bool> FirstClass        {get;set;}
		public Nullable<bool> Colour            {get;set;}
		public int       OutputID         {get;set;}
		public int       SelectionOrder   {get;set;}
		
		public static FenveviaOutputSelection[] GetForOrganisation(SortedList<string, string> _PageValues) {
			List<FenveviaOutputSelection> lstReturn = new List<FenveviaOutputSelection>();
			string sOrg = "";
			_PageValues.TryGetValue("org", out sOrg);
			int iOrgID = sOrg.jsParseInt();
			int iOrder = 1;
			// SortedList enumerates in key order, so SelectionOrder follows sorted key order; with
			// org 7, the second matching key gets 100*2+7 = 207.
			foreach (KeyValuePair<string, string> kvp in _PageValues) {
				if (kvp.Key.Left(3).Is("sel")) {
					FenveviaOutputSelection oSel = new FenveviaOutputSelection(iOrgID, kvp.Value);
					oSel.SelectionOrder = (100 * iOrder++) + iOrgID;
						lstReturn.Add(oSel);
				}
			}
			return lstReturn.ToArray();

		}
		
		public int SaveToDbase(FenveviaDatabase _dBase) {
			FenveviaTracer.Trace("()");
			bool   bDone = false;
			int    iAttempt = 0;
			int    iReturn  = 0;
			SqlCommand sqlCmd = null;
			// Each attempt builds a fresh command. Only SqlException is caught, and it is handed
			// to WaitAndRetry with iAttempt by reference; if no attempt succeeds the method
			// returns 0.
			while (!bDone && iAttempt < FenveviaDatabase.MAX_SQL_RETRIES) {
				try {
					sqlCmd = new SqlCommand("dbo.AddOrUpdateOutputSelectionDetails", _dBase.Connection);
					sqlCmd.CommandType = CommandType.StoredProcedure;
					sqlCmd.Parameters.AddParameter("@SelectionID"   , SqlDbType.Int, ID);
					sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, OrganisationID);
					// Unset nullable values are left out of the call rather than sent as NULL.
					if (PaperIntValue.HasValue) {
						sqlCmd.Parameters.AddParameter("@PaperSize", SqlDbType.Int, PaperIntValue);
					}
					if (FirstClass.HasValue) {
						sqlCmd.Parameters.AddParameter("@FirstClass", SqlDbType.Bit, FirstClass);
					}
					if (Colour.HasValue) {
						sqlCmd.Parameters.AddParameter("@Colour", SqlDbType.Bit, Colour);
					}
					sqlCmd.Parameters.AddParameter("@OutputID"   , SqlDbType.Int, OutputID);
					sqlCmd.Parameters.AddParameter("@SelectionOrder", SqlDbType.Int, SelectionOrder);

					sqlCmd.Parameters.Add(new SqlParameter("@returnValue", SqlDbType.Int));
					sqlCmd.Parameters["@returnValue"].Direction = ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(sqlCmd);
					sqlCmd.ExecuteNonQuery();
					iReturn = int.Parse(sqlCmd.Parameters["@returnValue"].Value.ToString());

					bDone = true;
				}
				catch (SqlException sqlEx) {
					FenveviaDatabase.WaitAndRetry(sqlEx, ref iAttempt, sqlCmd.CommandText);
				}
			}

			FenveviaTracer.Trace("() - returns {0}", iReturn);
			return iReturn;
		}
		
		/// <summary>
		/// Runs once with no retry. Any failure goes to FenveviaTracer.Error, which also passes the
		/// message to a registered exception callback.
		/// </summary>
		public static void DeleteForOrganisation(int _OrganisationID, FenveviaDatabase _dBase) {
			FenveviaTracer.Trace("(_OrganisationID={0})", _OrganisationID);
			try {
				SqlCommand sqlCmd = new SqlCommand("dbo.DeleteOutputSelectionDetails", _dBase.Connection);
				sqlCmd.CommandType = CommandType.StoredProcedure;
				sqlCmd.Parameters.AddParameter("@OrganisationID", SqlDbType.Int, _OrganisationID);

				FenveviaTracer.Trace(sqlCmd);
				sqlCmd.ExecuteNonQuery();
			}
			catch (Exception _e) {
				FenveviaTracer.Error(_e);
			}
			FenveviaTracer.Trace("() - return");
		}
	}
}
