/*
 * Holds one letter batch's details and moves them to and from SQL Server through stored
 * procedures, using the connection of the FenveviaDatabase passed to each method. SaveToDbase
 * inserts the batch and takes its new ID from the procedure's return value. LoadFromDbase,
 * FlagAsCollected, UpdateConsignment and UpdateLettersBatchID all key on that ID, so a batch built
 * from its print details must be saved before those calls. Every method except UpdateConsignment
 * loops on SqlException, handing each one to FenveviaDatabase.WaitAndRetry, which advances the
 * retry counter until MAX_SQL_RETRIES ends the loop. SCID is kept as one bit of the stored batch
 * flags.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

namespace Raldator.LibUtils
{
	/// <summary>
	/// A batch is either built from a known ID and then filled by LoadFromDbase, or built from its
	/// print details with ID 0 and given an ID by SaveToDbase.
	/// </summary>
	public class FenveviaBatchInfo
	{
		//For SaveToDbase & LoadFromDbase
		// DB field						eProperty
		// BatchID						ID
		// BatchNumber					Name
		// PrintedDate					PrintedDate
		// CollectionDate				CollectionDate
		// FileName						PrintedFileName
		// SSC							SSC
		// ItemCount					Items
		// OutputID						PrintedOnOutputID
		// MailmarkManifest				MailmarkManifest
		// BatchFlags						m_Flags
		//*MailmarkBatch					MailmarkBatch
		//*Consignment					Consignment
		protected int						m_Flags;

		/// <summary>
		/// Only ID comes from the caller; the other fields shown get neutral defaults until
		/// LoadFromDbase or the other constructor fills them.
		/// </summary>
		public FenveviaBatchInfo(int _BatchID)
		{
			ID				= _BatchID;
			LargeLetter		= false;
			PrintedOnOutputID	= 0;
			Items = 0;
			Mailpieces = 0;
		}

		/// <summary>
		/// Chains to this(0), so ID stays 0 until SaveToDbase stores the batch and reads back the
		/// real ID.
		/// </summary>
		public FenveviaBatchInfo(string _sName, string _sSSC, string _sOutputFilename, int _items, int _mailPieces, int _outputID) : this(0)
		{
			Name				= _sName;
			SSC					= _sSSC;
			PrintedFileName		= _sOutputFilename;
			Items				= _items;
			Mailpieces				= _mailPieces;
			PrintedOnOutputID	= _outputID;}

		public int						ID								{get; protected set;}
		public string					Name							{get; protected set;}
		public DateTime					PrintedDate						{get; protected set;}
		public DateTime					CollectionDate					{get; set;}
		public string					SSC								{get; set;}
		public int						Items							{get; set;}
		public int						Mailpieces								{get; set;}
		public string					PrintedFileName					{get; set;}
		public int						PrintedOnOutputID						{get; set;}
		public string					OutputName							{get; protected set;}
		public string					MailmarkManifest				{get; set;}
		public string					MailmarkBatch					{get; set;}
		public string					Consignment						{get; set;}
		public bool						LargeLetter						{get; set;}
		/// <summary>
		/// Derived from the SCIDset bit in m_Flags, so it is saved and loaded with BatchFlags
		/// rather than as a column of its own.
		/// </summary>
		public char						SCID
		{
			get
			{
				return m_Flags.HasFlag(DbaseUtils.BatchFlags.SCIDset) ? 'B' : 'A';
			}
			set
			{
 				// Any value other than 'B' clears the bit, so setting 'C' reads back as 'A'.
 				m_Flags = (value == 'B') ? m_Flags.SetFlag(DbaseUtils.BatchFlags.SCIDset) :  m_Flags.ClearFlag(DbaseUtils.BatchFlags.SCIDset);
			}
		}

		public override string ToString()
		{
			return Name;
		}

		public string GetFullPrintedFileName()
		{
			// For example, output 3 and "B1.pdf" give the queue folder for output 3, then
			// "Archive", then "B1.pdf".
			return Path.Combine(ProductSettings.GetOutputQueueFolder(PrintedOnOutputID), @"Archive", PrintedFileName);
		}

		public string GetFullManifestFileName()
		{
			// Replace is case-sensitive and acts on every ".pdf" in the whole path, so "B1.pdf"
			// becomes "B1.xmf".
			return GetFullPrintedFileName().Replace(".pdf", ".xmf");
		}

		public void LoadFromDbase(FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("()");

			bool bDone = false;
			int iRetryCounter = 0;
			SqlCommand dbCommand = null;

			// Master loop - for dealing with deadlocks:
			while(!bDone && iRetryCounter < FenveviaDatabase.MAX_SQL_RETRIES)
			{
				// Declared inside the loop so each attempt starts with a null reader, and the
				// catch and finally blocks only close the reader from that attempt.
				SqlDataReader	dbReader = null;
				try
				{
					dbCommand = new SqlCommand("dbo.GetLetterBatch", _dBase.Connection);
					dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
					dbCommand.Parameters.AddParameter("@BatchID",		System.Data.SqlDbType.Int,		ID);

					FenveviaTracer.Trace(dbCommand);

					dbReader = dbCommand.ExecuteReader();
					// If no row comes back, the properties keep their current values and bDone is
					// still set, so a missing batch is not retried.
					if(dbReader.Read())
					{
						Name				= dbReader.SafeString("BatchNumber");
						PrintedDate			= dbReader.SafeDateTime("PrintedDate");
						CollectionDate		= dbReader.SafeDateTime("CollectionDate");
						SSC					= dbReader.SafeString("SSC");
						Items				= dbReader.SafeInt("ItemCount");
						PrintedOnOutputID		= dbReader.SafeInt("PrintedOnOutputID");
						OutputName		= dbReader.SafeString("OutputName");
						PrintedFileName		= dbReader.SafeString("PrintedFileName");
						MailmarkManifest	= dbReader.SafeString("MailmarkManifest");
						MailmarkBatch		= dbReader.SafeString("MailmarkBatch");
						Consignment			= dbReader.SafeString("Consignment");
						// LargeLetter is taken from the LargeLetter bit of the EnvelopeFlags
						// column.
						LargeLetter = dbReader.SafeInt("EnvelopeFlags").HasFlag(DbaseUtils.EnvelopeFlags.LargeLetter);
						Mailpieces			= dbReader.SafeInt("MailpieceCount");
						m_Flags				= dbReader.SafeInt("BatchFlags");
						// A count that reads as 0 falls back to Items, so 40 items with no
						// mailpiece count give Mailpieces = 40.
						if (Mailpieces == 0)
							Mailpieces = Items;
					}
					bDone = true;
				}
				catch(SqlException sqlEx)
				{
					// Closed and set to null before waiting, so the finally block does not close
					// it a second time.
					if(dbReader != null)
					{
						dbReader.Close();
						dbReader = null;
					}
					// The counter passed by ref is the only thing that ends the loop when every
					// attempt fails.
					FenveviaDatabase.WaitAndRetry(sqlEx, ref iRetryCounter, dbCommand.CommandText);
				}
				finally
				{
					if(dbReader != null)
						dbReader.Close();
				}
			}

			FenveviaTracer.Trace("() - return");

		}//LoadFromDbase()

		public int SaveToDbase(FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("()");

			bool bDone = false;
			int iRetryCounter =  0;
			SqlCommand dbCommand = null;

			while(!bDone && iRetryCounter < FenveviaDatabase.MAX_SQL_RETRIES)
			{
				try
				{
					// BatchID, BatchNumber, PrintedFileName, ItemCount, PrintedDate, PrintedOnOutputID set in this call
					dbCommand = new SqlCommand("dbo.AddLetterBatch", _dBase.Connection);
					dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
					dbCommand.Parameters.AddParameter("@BatchNumber",		System.Data.SqlDbType.VarChar,	Name);
					dbCommand.Parameters.AddParameter("@SSC",				System.Data.SqlDbType.VarChar,	SSC);
					dbCommand.Parameters.AddParameter("@Filename",			System.Data.SqlDbType.VarChar,	PrintedFileName);
					dbCommand.Parameters.AddParameter("@ItemCount",			System.Data.SqlDbType.Int,		Items);
					dbCommand.Parameters.AddParameter("@OutputID",			System.Data.SqlDbType.Int,		PrintedOnOutputID);
					dbCommand.Parameters.AddParameter("@MailpieceCount",	System.Data.SqlDbType.Int,		Mailpieces);
					dbCommand.Parameters.AddParameter("@BatchFlags",		System.Data.SqlDbType.Int,		m_Flags);
					// The procedure's RETURN value, not an output column, carries the new batch
					// ID.
					dbCommand.Parameters.Add(new SqlParameter("@BatchID",	System.Data.SqlDbType.Int));
					dbCommand.Parameters["@BatchID"].Direction = System.Data.ParameterDirection.ReturnValue;

					FenveviaTracer.Trace(dbCommand);
					dbCommand.ExecuteNonQuery();

					// Read only after ExecuteNonQuery succeeds; the cast expects an int return
					// value.
					ID = (int)dbCommand.Parameters["@BatchID"].Value;

					bDone = true;

				}//try
				catch(SqlException sqlEx)
				{
					FenveviaDatabase.WaitAndRetry(sqlEx, ref iRetryCounter, dbCommand.CommandText);
				}

			}//while()

			// If every attempt fails, the loop ends without changing ID, so the value returned is
			// the one the batch held before the call.
			FenveviaTracer.Trace("() - returns {0}", ID);
			return ID;

		}//SaveToDbase()

		public void FlagAsCollected(FenveviaDatabase _dBase, int _ScanCode = 1, DbaseUtils.UserStatus _UserStatusID = DbaseUtils.UserStatus.SuperAdmin)
		{
			FenveviaTracer.Trace("(_ScanCode={0}, _UserStatusID={1})", _ScanCode, _UserStatusID.ToString());

			bool bDone = false;
			int iRetryCounter = 0;
			SqlCommand dbCommand = null;

			while(!bDone && iRetryCounter < FenveviaDatabase.MAX_SQL_RETRIES)
			{
				try
				{
					dbCommand = new SqlCommand("dbo.FlagBatchAsCollected", _dBase.Connection);
					dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
					dbCommand.Parameters.AddParameter("@AdminLevel",			System.Data.SqlDbType.Int,		(int)_UserStatusID);
					dbCommand.Parameters.AddParameter("@BatchID",				System.Data.SqlDbType.Int,		ID);
					dbCommand.Parameters.AddParameter("@ScanCode",				System.Data.SqlDbType.Int,		_ScanCode);
					// The Mailmark parameters are only sent when they have content; otherwise the
					// procedure runs without them.
					if(MailmarkManifest.NotEmpty())	dbCommand.Parameters.AddParameter("@MailmarkManifest",		System.Data.SqlDbType.VarChar,	MailmarkManifest);
					if(MailmarkBatch.NotEmpty())	dbCommand.Parameters.AddParameter("@MailmarkBatch",			System.Data.SqlDbType.VarChar,	MailmarkBatch);

					FenveviaTracer.Trace(dbCommand);
					dbCommand.ExecuteNonQuery();

					bDone = true;

				}//try
				catch(SqlException sqlEx)
				{
					FenveviaDatabase.WaitAndRetry(sqlEx, ref iRetryCounter, dbCommand.CommandText);
				}

			}//while()

			FenveviaTracer.Trace("() - return");

		}//FlagAsCollected()

		public void UpdateConsignment(FenveviaDatabase _dBase, string _sDetails)
		{
			FenveviaTracer.Trace("(_sDetails={0})", _sDetails);

			// Makes a single attempt with no retry loop; any exception is logged and rethrown
			// unchanged.
			try
			{
				SqlCommand dbCommand = new SqlCommand("dbo.UpdateBatchConsignment", _dBase.Connection);
				dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
				dbCommand.Parameters.AddParameter("@BatchID",			System.Data.SqlDbType.Int,		ID);
				dbCommand.Parameters.AddParameter("@Details",			System.Data.SqlDbType.VarChar,	_sDetails);
				FenveviaTracer.Trace(dbCommand);
				dbCommand.ExecuteNonQuery();
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
				throw;
			}

			FenveviaTracer.Trace("() - return");
		}

		public void UpdateLettersBatchID(FenveviaDatabase _dBase, FenveviaWebLetterInfo[] _aLetters)
		{
			FenveviaTracer.Trace("(_aLetters=[{0}])", _aLetters.Length);

			bool bDone = false;
			int iRetryCounter =  0;
			SqlCommand dbCommand = null;

			while(!bDone && iRetryCounter < FenveviaDatabase.MAX_SQL_RETRIES)
			{
				try
				{
					// The XML list is rebuilt on each attempt from the letters passed in.
					string sAllIdXml = _dBase.GetLetterIDsAsXmlParameter(_aLetters, false);
					dbCommand = new SqlCommand("dbo.UpdateLettersBatchIDXml", _dBase.Connection);
					dbCommand.CommandType = System.Data.CommandType.StoredProcedure;
					dbCommand.Parameters.AddParameter("@AllIdXml",		System.Data.SqlDbType.VarChar,	sAllIdXml);
					// The ID is sent here as BigInt, while the other procedures receive it as Int.
					dbCommand.Parameters.AddParameter("@BatchID",		System.Data.SqlDbType.BigInt,	ID);

					FenveviaTracer.Trace(dbCommand);
					dbCommand.ExecuteNonQuery();

					bDone = true;

				}//try
				catch(SqlException sqlEx)
				{
					FenveviaDatabase.WaitAndRetry(sqlEx, ref iRetryCounter, dbCommand.CommandText);
				}

			}//while()

			FenveviaTracer.Trace("() - return");

		}//UpdateLettersBatchID()

	}//class
}//namespace
