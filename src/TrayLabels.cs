using System;
using System.Data.SqlClient;
using System.Linq;

namespace Raldator.LibUtils
{
	public abstract class FenveviaTrayLabels
	{
		public FenveviaTrayLabels()
		{
		}

		/// <summary>
		/// Creates and returns a class derived from FenveviaTrayLabels, depending
		/// on the type of tray labels required for this batch.
		/// </summary>
		/// <param name="_labelType"></param>
		/// <returns></returns>
		public static FenveviaTrayLabels Create(DbaseUtils.TrayLabelType _labelType)
		{
			// Returns null for any other label type. It also returns null when a constructor
			// throws, for example on a missing or too-long config setting, because the exception
			// is only logged. Callers must check for null.
			FenveviaTrayLabels oTrayLabels = null;
			try
			{
				switch (_labelType)
				{
					case DbaseUtils.TrayLabelType.Whistl:
						oTrayLabels = new WhistlTrayLabels();
						break;

					case DbaseUtils.TrayLabelType.RoyalMail:
						oTrayLabels = new RoyalMailTrayLabels();
						break;
				}
			}
			catch (Exception _e)
			{
				FenveviaTracer.Error(_e);
			}
			return oTrayLabels;
		}

		public string LabelsFileName { get; protected set; }

		/// <summary>
		/// Opens a new Labels file prepared to receive data for one or more batches
		/// </summary>
		/// <param name="_sFilename">Filename to be used for the tray labels file</param>
		public virtual void Open(string _sFilename = null)
		{
		}

		/// <summary>
		/// Closes all streams and ties up any loose ends - this method must
		/// be called before processing the invoice ! 
		/// </summary>
		public virtual void Close()
		{

		}

		/// <summary>
		/// Appends a single batch record to an existing Labels file
		/// </summary>
		/// <param name="_BI">A record ID of a mailing batch</param>
		/// <param name="_dBase">Database object</param>
		public virtual void AppendRecord(FenveviaBatchInfo _BI,  FenveviaDatabase _dBase)
		{
		}

		/// <summary>
		/// Performs final clean up and invoicing, transmission etc.
		/// </summary>
		public virtual void SubmitFile()
		{
		}
	}

	
	/// <summary>
	/// Writes a .tnt file (quoted CSV, one record per batch) and a .bag file (tab-separated, one
	/// label per batch) under &lt;DataFolder&gt;\Whistl\Outbound. Call Open, then AppendRecord once
	/// per batch, then SubmitFile.
	/// </summary>
	public class WhistlTrayLabels : FenveviaTrayLabels
	{
		private const int	MAX_ZONES	= 5;
		private string		m_sClientID;					// These settings must be configured as shown in the test notes
		private string		m_sMailingHouseID;				// The server ID is usually present in live systems but
		private string		m_sServerPrefix = "";			// can be omitted for test systems
		private string		m_sMailmarkSCID;
		private string		m_sFileNamePrefix;
		private System.IO.StreamWriter	m_tntStream;
		private System.IO.StreamWriter	m_trayLabelStream;

		/// <summary>
		/// Constructor, normally called via the FenveviaTrayLabels.Create() factory method
		/// </summary>
		public WhistlTrayLabels()
		{
			// Client ID must be 1 to 4 characters and Mailing House ID exactly one; both go into
			// every file name and bag ID. SCID and Server ID may be empty.
			FenveviaTracer.Trace("()");
			FenveviaConfigSettings cfg = new FenveviaConfigSettings(null);
			m_sClientID = cfg["Whistl Client ID"];
			if (m_sClientID.IsEmpty())
			{
				throw new FenveviaTrayLabelException("The Whistl Client ID is missing from the config file");
			}
			if (m_sClientID.Length > 4)
			{
				throw new FenveviaTrayLabelException("The Whistl Client ID contains too many digits");
			}
			
			m_sMailingHouseID = cfg["Whistl Mailing House ID"];
			if (m_sMailingHouseID.IsEmpty())
			{
				throw new FenveviaTrayLabelException("The Whistl Mailing House ID is missing from the config file");
			}
			if (m_sMailingHouseID.Length > 1)
			{
				throw new FenveviaTrayLabelException("The Whistl Mailing House ID is too long");
			}

			m_sMailmarkSCID = cfg["Mailmark SCID"];
			m_sServerPrefix = cfg["Whistl Server ID"];
		}

		public string TntFileName { get; protected set; }

		/// <summary>
		/// Opens a new Labels file prepared to receive data for one or more batches
		/// </summary>
		public override void Open(string _sFilename)
		{
			FenveviaTracer.Trace("()");

			string sOutboundFolder = ProductSettings.DataFolder + @"\Whistl\Outbound";
			Utils.CreateDirectoryIfNotExists(sOutboundFolder);

			// Tray label file name prefix format:
			//
			//		<4 digits>			- the customer number, issued by Whistl
			//      1 digit				- mailing house unique number
			//      2	digits 01		- fixed
			//      1 character			- day in month alpha
			//      1 character			- month in year alpha
			//
			//		ie, 1234501HJ
			System.DateTime currentTime = System.DateTime.Now;													// Current date and time
			// Days 1..26 map to A..Z and 27..31 to 2..6. Months 1..12 map to A..L, so only May (E)
			// is changed to M.
			string sDateChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456".Substring(currentTime.Day - 1, 1);			// Determine Day alpha char
			string sMonthChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456".Substring(currentTime.Month - 1, 1);			// Determine Month alpha char
			if (sMonthChar == "E") sMonthChar = "M";															// Whistl look-up table alters 'E' to 'M'
																												// Format the whole filename
			m_sFileNamePrefix = string.Format("{0}{1}01{2}{3}", m_sClientID, m_sMailingHouseID, sDateChar, sMonthChar);

			try
			{
				// Prepare the labels output streams
				TntFileName = System.IO.Path.Combine(sOutboundFolder, m_sServerPrefix + m_sFileNamePrefix + ".tnt");
				// The prefix depends only on the date, so every Open on the same day targets the
				// same .tnt file and appends to it. The header is written only when the file did
				// not exist.
				bool bFileAlreadyExists = System.IO.File.Exists(TntFileName);
				if (m_tntStream == null)
				{
					FenveviaTracer.Trace("() - Opening file '{0}')", TntFileName);
					// The TNT file has an optional header record - it should only be
					// written if creating a new file, so we need to know if the
					// file already exists when we create the stream writer
					m_tntStream = new System.IO.StreamWriter(TntFileName, bFileAlreadyExists);
				}
				// Write the TNT header record if we've created a new file
				if (!bFileAlreadyExists)
					m_tntStream.WriteLine("\"Client ID\",\"SSC\",\"Postcode Area\",\"Format\",\"LT_60\",\"Machinable\",\"Bag Weight\",\"Bag Items\",\"Sortation\",\"Access Site Code\",\"Access Point\",\"Bag ID\",\"Collection Date\",\"Service Register\",\"Mailing House ID\",\"Job Reference\",\"PO Number\",\"Zn1Cd\",\"Zn1Cnt\",\"Zn2Cd\",\"Zn2Cnt\",\"Zn3Cd\",\"Zn3Cnt\",\"Zn4Cd\",\"Zn4Cnt\",\"Zn5Cd\",\"Zn5Cnt\",\"SCID\",\"EManifest\"");

				if (m_trayLabelStream == null)
				{
					// Drops the prefix's first character, e.g. 1234501HJ gives 234501HJ.bag. This
					// file is overwritten, not appended, whenever it is opened.
					string sBagFilenameBase = m_sFileNamePrefix.Substring(1);

					LabelsFileName = System.IO.Path.Combine(sOutboundFolder, m_sServerPrefix + sBagFilenameBase + ".bag");
					FenveviaTracer.Trace("() - Opening file '{0}')", LabelsFileName);
					m_trayLabelStream = new System.IO.StreamWriter(LabelsFileName, false);
				}
			}
			catch(Exception _e)
			{
				// Both streams are closed and nulled so a later Open starts afresh.
				FenveviaTracer.Error(_e);

				// Clean up the open files
				if (m_tntStream != null)
				{
					m_tntStream.Close();
					m_tntStream = null;
				}
				if (m_trayLabelStream != null)
				{
					m_trayLabelStream.Close();
					m_trayLabelStream = null;
				}

				// Rethrow as this is probably terminal
				throw new FenveviaTrayLabelException(_e.Message);
			}
			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Closes all streams and ties up any loose ends - this method must
		/// be called before procesing the file !
		/// </summary>
		public override void Close()
		{
			// Can be called repeatedly; each stream is closed once and then nulled.
			if (m_tntStream != null)
			{
				m_tntStream.Close();
				m_tntStream.Dispose();
				m_tntStream = null;
			}
			if (m_trayLabelStream != null)
			{
				m_trayLabelStream.Close();
				m_trayLabelStream.Dispose();
				m_trayLabelStream = null;
			}
		}

		/// <summary>
		/// Appends a single batch record to an existing Labels file
		/// </summary>
		/// <param name="_BI">A record ID of a mailing batch</param>
		/// <param name="_dBase">Database object</param>
		/// <exception cref="FenveviaTrayLabelException">Thrown if any error occurrs</exception>
		public override void AppendRecord(FenveviaBatchInfo _BI,  FenveviaDatabase _dBase)
		{
			FenveviaTracer.Trace("(bi={0})", _BI.ToString());
			try
			{
				// Open must have run first. The bag ID is the prefix plus the batch ID padded to
				// five digits, e.g. 1234501HJ and batch 42 give 1234501HJ00042. IDs over 99999
				// make it longer.
				string sBagID = string.Format("{0}{1:00000}", m_sFileNamePrefix, _BI.ID);

				// Write a tray label record for this batch
				writeTrayLabel(_BI, sBagID);

				// Get a zonal split
				int[] zonalCount = new int[MAX_ZONES];
				Array.Clear(zonalCount, 0, zonalCount.Length);
				SqlDataReader dr = null;
				try
				{
					SqlCommand cmd = new SqlCommand("dbo.GetLetterBatchZonalSplit", _dBase.Connection);
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Parameters.AddParameter("@BatchID", System.Data.SqlDbType.Int, _BI.ID);
					FenveviaTracer.Trace(cmd);
					dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						// Zones A to D and a blank zone (taken as Z) fill slots 0..4 in the order
						// of the TNT columns. Other zones and counts of zero or less are dropped,
						// and a repeated zone keeps its last count.
						string sZone = dr.SafeString("Zone");
						if (sZone.IsEmpty())
							sZone = "Z";
						int iCount = dr.SafeInt("no");
						if (iCount > 0)
						{
							switch (sZone)
							{
								case "A":
									zonalCount[0] = iCount;
									break;

								case "B":
									zonalCount[1] = iCount;
									break;

								case "C":
									zonalCount[2] = iCount;
									break;

								case "D":
									zonalCount[3] = iCount;
									break;

								case "Z":
									zonalCount[4] = iCount;
									break;
							}
						}
					}
				}
				finally
				{
					if (dr != null)
						dr.Close();
				}

				// Write a TNT record for this batch
				writeTntRecord(_BI, zonalCount, sBagID);
			}
			catch (Exception _e)
			{
				FenveviaTracer.Error(_e);
				throw new FenveviaTrayLabelException(_e.Message);
			}
			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Performs final clean up - copies files to output folder and moves originals to archive
		/// </summary>
		public override void SubmitFile()
		{
			FenveviaTracer.Trace("()");

			// The streams must be closed before the files are copied and moved, so their contents
			// are flushed and the handles released.
			Close();

			// The .tnt file is only copied, so later runs on the same day keep appending to it in
			// Outbound. The .bag name is made unique against the archive folder only, and the
			// output copy uses the same name.
			string sArchiveFolder = System.IO.Path.Combine(ProductSettings.DataFolder, "Whistl", "Archive");
			string sLabelOutputFolder = new FenveviaConfigSettings(null)["Tray label output"];
			Utils.CreateDirectoryIfNotExists(sArchiveFolder);
			Utils.CreateDirectoryIfNotExists(sLabelOutputFolder);	

			// Copy the TNT file to the Archive folder
			Utils.FileForceCopyToFolder(TntFileName, sArchiveFolder);	

			// When polled bythe external Tray Labels from the 'output' folder, Whistl 
			// expect <CustNo><MHID>00<ServerID><yymmdd><Seq>.bag by default, where:
			//		<ServerID> = 2 digits for the HS or 3 digits for HI
			//		<yymmdd> is year, month day and 
			//		<Seq> is 2 digit sequenc number starting at 01
			// Our current method of determining a unique name has some 
			// constraints that limit us to 99 files per day
			string sOutputFileName = getWhistlUniqueDestinationFilename(LabelsFileName, sArchiveFolder);

			// Copy the labels file to the 'output' folder as requested by Whistl
			Utils.FileForceCopy(LabelsFileName, System.IO.Path.Combine(sLabelOutputFolder, sOutputFileName));

			// Move the labels file to the Archive folder
			Utils.FileForceMove(LabelsFileName, System.IO.Path.Combine(sArchiveFolder, sOutputFileName));
	
			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Writes a tray labels record for a single batch. 
		/// </summary>
		/// <param name="_BI"></param>
		/// <param name="_sBagID"></param>
		private void writeTrayLabel(FenveviaBatchInfo _BI,  string _sBagID)
		{
			FenveviaTracer.Trace("(_BI={0} [SSC={1}], bagID={2})", _BI.ToString(), _BI.SSC, _sBagID);

			// Note - The only valid StreamWriter variable is m_trayLabelStream - no checking is 
			// done at this time because it is assumed that the caller has checked while processing
			// the first batch
			// The output special characters are TAB separated fields followed by a crlf
			string s = "Bag ID\tSSC\tCustomerNo\tFormat Code\tContract Code\tPosting Code\tJob Reference\tContainer Type";
			// Each Replace scans the whole line, including values already inserted. A value
			// containing a later token such as "SSC" or "CustomerNo" would therefore be replaced
			// too.
			s = s.Replace("Bag ID", _sBagID);
			s = s.Replace("SSC", _BI.SSC);
			s = s.Replace("CustomerNo", m_sClientID);
			s = s.Replace("Format Code", _BI.LargeLetter ? "I" : "L");
			s = s.Replace("Contract Code", "N");
			s = s.Replace("Posting Code", "AS");
			s = s.Replace("Job Reference", "Xerox Mail");
			s = s.Replace("Container Type", "T");
			m_trayLabelStream.WriteLine(s);
			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Writes a TNT data record for a single batch. Whistl use the data in 
		/// this file to determine the cost to the user, so they must receive the 
		/// correct set of inputs in the correct order
		/// </summary>
		/// <param name="_BI"></param>
		/// <param name="_zonalCount"></param>
		private void writeTntRecord(FenveviaBatchInfo _BI, int[] _zonalCount, string _sBagID)
		{
			FenveviaTracer.Trace("(_BI={0} [SSC={1}, Mailpieces={2}, manifest={3}], zonalCount=[{4}], bagID={5})", 
				_BI.ToString(), _BI.SSC, _BI.Mailpieces, _BI.MailmarkManifest, string.Join(",", _zonalCount), _sBagID);

			System.DateTime currentTime = System.DateTime.Now;
			// Base template record
			string s = "\"Client ID\",\"SSC\",\"  \",\"Bag Format\",\"Y\",\"E\",\"Bag Weight\",\"Bag Items\",\"D\",\"Access Site Code\",\"1\",\"Bag ID\",";
			s += "\"Collection Date\",\"DSA\",\"Mailing House ID\",\"\",\"\",\"ZOA\",\"Zn1Cnt\",\"ZOB\",\"Zn2Cnt\",\"ZOC\",\"Zn3Cnt\",\"ZOD\",\"Zn4Cnt\",\"ZOZ\",\"Zn5Cnt\",\"SCID\",\"EManifest\"";

			// Tokens are simple text fields, so replacement is fairly simple
			s = s.Replace("Client ID", m_sClientID);
			// Tokens are replaced in this order over the whole record, so no inserted value may
			// contain a later token such as "Bag ID" or "SCID". The batch SSC fills both the SSC
			// and Access Site Code fields. Field order must match the header written in Open.
			s = s.Replace("SSC", _BI.SSC);																		// Service sort code
			// Right-aligned in six characters, e.g. 250 pieces give " 10000".
			string sBagWeight = (_BI.Mailpieces * 40).ToString().PadLeft(6);									// we currently assume that letters weigh 40 grams
			s = s.Replace("Bag Format", _BI.LargeLetter ? "I" : "L");
			s = s.Replace("Bag Weight", sBagWeight);
			s = s.Replace("Bag Items", _BI.Mailpieces.ToString());												// The number of mailable letters in this bag / batch
			s = s.Replace("Access Site Code", _BI.SSC);															// Access site code where assigned to a Mail Centre
			s = s.Replace("Bag ID", _sBagID);
			// The slashes are literal text between format items, so the culture's date separator
			// does not apply.
			s = s.Replace("Collection Date", string.Format("{0:dd}/{0:MM}/{0:yyyy}", currentTime));				// NB - Uk format, dd/mm/yyyy is used not mm/dd/yyyy
			s = s.Replace("Mailing House ID", m_sMailingHouseID);											// Posting mailing services
			s = s.Replace("Zn1Cnt", _zonalCount[0].ToString());
			s = s.Replace("Zn2Cnt", _zonalCount[1].ToString());
			s = s.Replace("Zn3Cnt", _zonalCount[2].ToString());
			s = s.Replace("Zn4Cnt", _zonalCount[3].ToString());
			s = s.Replace("Zn5Cnt", _zonalCount[4].ToString());
			s = s.Replace("SCID", m_sMailmarkSCID);														// Unique Mailmark software ID ID
			s = s.Replace("EManifest", _BI.MailmarkManifest);														// Mailmark Electronic Manifest Key

			m_tntStream.WriteLine(s);
			FenveviaTracer.Trace("() - return");
		}

		/// <summary>
		/// Determines a label output file name and makes sure that it does not already exist 
		/// in the target folder by bumping the 2 digit sequence number in front of the
		/// last 6 characters of the name. This only allows a maximum of 99 files.
		/// </summary>
		/// <param name="sourceFullFileName"></param>
		/// <param name="destinationFolder"></param>
		/// <returns></returns>
		private string getWhistlUniqueDestinationFilename(string sourceFullFileName, string destinationFolder)
		{
			FenveviaTracer.Trace("(sourceFullFileName={0}, destinationFolder={1})", sourceFullFileName, destinationFolder);

			// Bumps the two digits just before the last six characters, which in a .bag name are
			// the fixed 01 of the prefix. 234501HJ.bag becomes 234502HJ.bag, then 234503HJ.bag,
			// for as long as the name exists in destinationFolder. It stops at 99 even if that
			// name exists. A name too short or not numeric there is logged and returned unchanged.
			string sDestFileName	= System.IO.Path.GetFileName(sourceFullFileName);
			string sDestPath		= System.IO.Path.Combine(destinationFolder, sDestFileName);
			int iLength				= sDestFileName.Length;
			int iSeq				= -1;
			try
			{
				while (System.IO.File.Exists(sDestPath) && iSeq < 99)
				{
					if (iSeq == -1)
						iSeq = int.Parse(sDestFileName.Substring(iLength - 8, 2));
					iSeq++;
					sDestFileName = string.Format("{0}{1:00}{2}", sDestFileName.Substring(0, iLength - 8), iSeq, sDestFileName.Substring(iLength - 6));
					sDestPath = System.IO.Path.Combine(destinationFolder, sDestFileName);
				}
			}
			catch (Exception e)
			{
				FenveviaTracer.Error(e);
			}
			FenveviaTracer.Trace("() - return [{0}]", sDestFileName);
			return sDestFileName;
		}

	}

	/// <summary>
	/// Needs the same config settings and writes the same files as WhistlTrayLabels, whose
	/// constructor runs first.
	/// </summary>
	public class RoyalMailTrayLabels : WhistlTrayLabels
	{
		public RoyalMailTrayLabels()
		{
			FenveviaTracer.Trace("()");
		}

	}


	public class FenveviaTrayLabelException : Exception
	{
		public FenveviaTrayLabelException(string _sMessage) : base(_sMessage)
		{
		}
	}
}
