/*
 * Imports a CSV file of recipients as letters: each data line becomes a deep copy of a prototype
 * letter, with its own address and, for HTML letters, its own field values and sender details put
 * into the body. ProcessFileAsync starts a background dispatcher. The dispatcher reads batches
 * from the shared reader stream, checks each batch's addresses, and gives each batch to a
 * MksCsvBatchWorker running on its own background thread, which saves the letters. Workers add
 * their counts back through the locked UpdateCounts. Static helpers open separate readers to count
 * lines, find the longest address or build a validity report without saving anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Odbc;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using Raldator.LibUtils.Properties;

namespace Raldator.LibUtils
{
	// Client side for CSV import
	public class FenveviaCsvFileProcessor : FenveviaCsvFileReader
	{
		/// <summary>
		/// Limits for the number of concurrent batch workers; the constructor clamps the requested
		/// count into the MIN..MAX range.
		/// </summary>
		protected const int CSV_MIN_THREADS = 2;
		protected const int CSV_DEF_THREADS = 10;
		protected const int CSV_MAX_THREADS = 20;
		/// <summary>
		/// GetAddressValidityReport stops reading further batches once ErrorCt exceeds this, so at
		/// least 51 errors end the report.
		/// </summary>
		protected const int CSV_MAX_ERRORS = 50;

		protected const string CSV_TEMPLATE_HEADER      = "template";
		protected const string CSV_ATTACHMENTS_HEADER   = "attachments";

		protected const string CSV_SUBSTITUTE_DATE      = "DATE";
		protected const string CSV_SUBSTITUTE_DATEN     = "DATE.N";
		protected const string CSV_SUBSTITUTE_DATEUS    = "DATE.US";
		protected const string CSV_SUBSTITUTE_DATEUSN   = "DATE.USN";
		/// <summary>
		/// Used as a prefix only: ValidateHeaderLine does not log any variable that starts with
		/// USER. or DATE, because those are filled in by SubstituteBuiltInVariables.
		/// </summary>
		protected const string CSV_SUBSTITUTE_ID        = "USER.";
		protected const string CSV_SUBSTITUTE_FIRSTNAME = "USER.FIRSTNAME";
		protected const string CSV_SUBSTITUTE_LASTNAME  = "USER.LASTNAME";
		protected const string CSV_SUBSTITUTE_EMAIL     = "USER.EMAIL";
		protected const string CSV_SUBSTITUTE_TELEPHONE = "USER.TELEPHONE";
		protected const string CSV_SUBSTITUTE_MOBILE    = "USER.MOBILE";
		protected const string CSV_SUBSTITUTE_JOBTITLE  = "USER.JOBTITLE";
		protected const string CSV_SUBSTITUTE_SIGNATURE = "USER.SIGNATURE";

		/// <summary>
		/// Template loaded in ProcessFileAsync; workers read its ForcePending and pass it to
		/// SubmitPostedLetter.
		/// </summary>
		protected FenveviaTemplateInfo m_tpi;
		protected int m_OrgID;
		protected int m_OrgFlags;

		/// <summary>
		/// Number of worker slots in the dispatcher's task array.
		/// </summary>
		protected int m_NumThreads = CSV_MAX_THREADS;
		/// <summary>
		/// Set by StopProcessing from another thread; the dispatcher polls it and passes it on to
		/// each worker's StopNow.
		/// </summary>
		protected bool m_bStopNow;
		/// <summary>
		/// Used for the USER.* substitutions; each entry point loads it from the prototype before
		/// reading data lines.
		/// </summary>
		protected FenveviaUserInfo m_SendingUser;

		/// <summary>
		/// Called by File_finished after the whole asynchronous run ends, so it must be set before
		/// the worker completes.
		/// </summary>
		public ImportFinished m_callbackFinished;

		// PROPERTIES
		public FenveviaWebLetterInfo PrototypeLetter { get; set; }
		/// <summary>
		/// Finished is set on every end of the asynchronous run; ImportComplete only when the
		/// stream was also fully read.
		/// </summary>
		public bool Finished { get; set; }
		public bool ImportComplete { get; set; }
		public DateTime StartTime { get; protected set; }
		public int OrganisationFlags { get { return m_OrgFlags; } }

		// CONSTRUCTOR
		public FenveviaCsvFileProcessor(string _sFilename, int _Threads = CSV_DEF_THREADS, int _BatchSize = CSV_DEFAULT_BATCH)
			: base(_sFilename, _BatchSize)
		{
			FenveviaTracer.Info("(sFilename={0}, Threads={1}, BatchSize={2})", _sFilename, _Threads, _BatchSize);
			// For example, a request for 25 threads gives 20, a request for 0 gives 2, and a
			// request for 10 stays 10.
			m_NumThreads = Math.Max(CSV_MIN_THREADS, Math.Min(_Threads, CSV_MAX_THREADS));
			this.PrototypeLetter = null;
			this.m_bStopNow = false;
			this.Finished = false;
			this.ImportComplete = false;
		}

		// AUXILIARY METHODS
		public static void Close(FenveviaCsvFileProcessor _CSVP)
		{
			FenveviaTracer.Trace("()");
		    if(_CSVP != null)
		    {
				_CSVP.Close();
		    }
		}


		// STATIC METHODS
		public static FenveviaWebLetterInfo GetLongestAddress(	FenveviaWebLetterInfo  _wliPrototype, string _sCsvPath, 
															int MaxToSearch = 1000000)
		{
			FenveviaTracer.Trace("()");
			// If no line is read or an error occurs early, the result is this copy of the
			// prototype with an empty address.
			FenveviaWebLetterInfo wliLongestAddress = _wliPrototype.DeepCopy(false);
			wliLongestAddress.Address = new FenveviaAddressInfo("", 0, "", "");
			int nLinesProcessed = 0;
			FenveviaCsvFileProcessor _csvReader = null;


			try
			{
				_csvReader = new FenveviaCsvFileProcessor(_wliPrototype.GetCsvFileName(_sCsvPath), CSV_DEF_THREADS, CSV_DEFAULT_BATCH);
				_csvReader.Open(false);
				_csvReader.ValidateHeaderLine(_wliPrototype, false);
				_csvReader.m_SendingUser = _wliPrototype.LoadSendingUser();

				// MaxToSearch is checked only between batches, so up to one batch beyond the limit
				// may be examined.
				while(_csvReader.Peek() && nLinesProcessed < MaxToSearch)
				{
					FenveviaWebLetterInfo[] aWLI = _csvReader.ReadLetterBatch(
						_wliPrototype,
						true,
						false);

					foreach(FenveviaWebLetterInfo wli in aWLI)
					{
						nLinesProcessed++;
						// A strictly greater count is needed to replace the current best, so among
						// equal line counts the earliest line wins.
						if(wli.Address.NumLines > wliLongestAddress.Address.NumLines)
						{
							wliLongestAddress = wli;
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Errors are only logged; the longest address found so far is still returned.
				FenveviaTracer.Error(ex);
			}
			finally
			{
				FenveviaCsvFileProcessor.Close(_csvReader);
			}
			FenveviaTracer.Trace("() - returns ID={0}", wliLongestAddress.ToString());
			return wliLongestAddress;
		}


		public static int GetNumAddressesEstimate(string _sCsvPath)
		{
			int n = 0;
			FenveviaCsvFileReader _csvReader = null;


			try
			{
				_csvReader = new FenveviaCsvFileReader(_sCsvPath, CSV_DEFAULT_BATCH);
				_csvReader.Open(false);
				// If opening or counting throws, n stays 0 and the caller gets 0 instead of an
				// exception.
				n = _csvReader.GetCount();
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				if(_csvReader != null) _csvReader.Close();
			}
			FenveviaTracer.Trace("() - returns {0} items", n);
			return n;
		}

		public static int GetNumAddresses(FenveviaWebLetterInfo _wliPrototype, string _sCsvPath)
		{
			FenveviaTracer.Trace("()");
			int nTotalLines = 0;
			FenveviaCsvFileProcessor _csvReader = null;

			try
			{

				_csvReader = new FenveviaCsvFileProcessor(_wliPrototype.GetCsvFileName(_sCsvPath), CSV_DEF_THREADS, CSV_DEFAULT_BATCH);
				_csvReader.Open(false);
				_csvReader.ValidateHeaderLine(_wliPrototype, false);
				_csvReader.m_SendingUser = _wliPrototype.LoadSendingUser();

				// Each line is parsed into a letter just to be counted, without substitutions or
				// PDF copies.
				while(_csvReader.Peek())
				{
					FenveviaWebLetterInfo[] aWLI = _csvReader.ReadLetterBatch(
						_wliPrototype,
						false,
						false);
					nTotalLines += aWLI.Length;
				}
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
				// Unlike the estimate, a failure here is passed to the caller as a post-letter
				// exception carrying the original message.
				throw new FenveviaPostLetterException(string.Format(Resources.CSVfile_No_Letters_Submitted_Error_CSV +"\n{0}",  ex.Message));
			}
			finally
			{
				FenveviaCsvFileProcessor.Close(_csvReader);
			}
			FenveviaTracer.Trace("() - returns total={0}", nTotalLines);
			return nTotalLines;
		}

		public static bool IsValidated(FenveviaWebLetterInfo _wliPrototype, string _sCsvPath)
		{
			// Resolves to the string overload declared below, which returns true for any file
			// name.
			return FenveviaCsvFileProcessor.IsValidated(_wliPrototype.GetCsvFileName(_sCsvPath));
		}

		public string GetAddressValidityReport(FenveviaWebLetterInfo _wliPrototype, int _OrgFlags)
		{
			FenveviaTracer.Trace("()");
			string sReport = "";
			// Resets the running line count so that the line numbers in the report start at the
			// first data line; the reader must already be open.
			this.LinesProcessed = 0;
			this.ValidateHeaderLine(_wliPrototype, false);


			FenveviaDatabase db = null;
			try
			{
				db = FenveviaDatabase.Open();
				// The loop reads the stream of this instance directly, so it continues from
				// wherever the stream currently is.
				while(m_stmReader.Peek() >= 0)
				{
					FenveviaWebLetterInfo[] wliArray = this.ReadLetterBatch(
						_wliPrototype,
						false,
						false);

					sReport += CheckBatchAddressValidity(wliArray, _OrgFlags, db);
					this.LinesProcessed += wliArray.Length;
					FenveviaTracer.Trace("() - Processed {0} lines. ErrorCt={1}", LinesProcessed, this.ErrorCt);
					foreach(FenveviaWebLetterInfo x in wliArray)
					{
						// Every checked address is also appended to addrout.csv, relative to the
						// current working directory.
						File.AppendAllText("addrout.csv", x.Address.ToString("VAL") + "\r\n");
					}

					// ErrorCt grows through UpdateCounts inside CheckBatchAddressValidity, and is
					// checked only after a whole batch.
					if(this.ErrorCt > CSV_MAX_ERRORS) 
					{
						break;
					}
				}
			}
			catch(FenveviaInvalidCSVLineException ex)
			{
				FenveviaTracer.Error(ex);
				sReport += ex.Message;
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				FenveviaDatabase.Close(db);
			}
			FenveviaTracer.Trace("() - returns report='{0}'", sReport);
			return sReport;
		}

		/////////////////////////////////////////////////////////////////////
		// ASYNCHRONOUS CODE SECTION
		/// <summary>
		/// Process CSV file asynchronously, calls _cbFinished when finished.
		/// </summary>
		/// <param name="_wliPrototype">Prototype Letter Info</param>
		/// <param name="_OrgFlags">Organisation Flags</param>
		public void ProcessFileAsync(FenveviaWebLetterInfo _wliPrototype, int _OrgID, int _OrgFlags, ImportFinished _cbFinished)
		{
			// All state the dispatcher and workers share is set here on the calling thread before
			// the background worker starts.
			this.PrototypeLetter = _wliPrototype;
			m_OrgID = _OrgID;
			m_OrgFlags = _OrgFlags;
			m_bStopNow = false;
			this.StartTime = DateTime.Now;
			this.m_callbackFinished = _cbFinished;
			// The template is loaded synchronously, so a database failure here throws to the
			// caller and no import starts.
			m_tpi = new FenveviaTemplateInfo(_wliPrototype.TemplateID, _OrgID);
			m_tpi.LoadFromDbase(true);
			BackgroundWorker _worker = new BackgroundWorker();
			_worker.DoWork += new DoWorkEventHandler(ProcessFileMT_doWork);
			// File_finished runs after ProcessFileMT_doWork returns, whether it ended normally, by
			// stop request or after a logged error.
			_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((_sender, _e) => File_finished(this));
			_worker.RunWorkerAsync(this);
		}

		public void StopProcessing()
		{
			FenveviaTracer.Info("()");
			// Only raises the flag; workers finish the letter they are saving, and the run ends
			// when every slot is empty or finished.
			m_bStopNow = true;
		}

		/// <summary>
		/// Called when async processing of CSV file finished.
		/// </summary>
		/// <param name="_csvp"></param>
		protected static void File_finished(
			FenveviaCsvFileProcessor _csvp)
		{
			FenveviaTracer.Info("()");

			// Finished is set before the callback so that the callback already sees the final
			// state.
			_csvp.Finished = true;
			try
			{
				// Any remaining data means the run stopped early; if Peek throws, the exception is
				// swallowed and ImportComplete stays false.
				if(_csvp.m_stmReader.Peek() < 0)
					_csvp.ImportComplete = true;
			}
			catch
			{}
			_csvp.m_callbackFinished(_csvp);

		}

		// ASYNCHRONOUS PROCESSING
		protected static void ProcessFileMT_doWork(
			object _sender, 
			DoWorkEventArgs _e)
		{
			FenveviaTracer.Trace("()");
			bool bTraceShutdown = false;
			// The processor instance comes in as the worker argument from ProcessFileAsync.
			FenveviaCsvFileProcessor _CSVP = (FenveviaCsvFileProcessor)_e.Argument;
			if(System.Threading.Thread.CurrentThread.Name == null)
				System.Threading.Thread.CurrentThread.Name = "ProcFileMT";
			_CSVP.Finished = false;
			Utils.ChangeThreadPriority("CsvImporterThreadPriority");

			FenveviaDatabase db = null;
			try
			{
				db = FenveviaDatabase.Open();
				MksCsvBatchWorker[] aTasks = new MksCsvBatchWorker[_CSVP.m_NumThreads];
				for(int ix = 0; ix < aTasks.Length; ix++)
					aTasks[ix] = null;

				// Header columns must be known before any line is read; SSC and DPS column
				// positions are then found for the address constructor.
				_CSVP.ValidateHeaderLine(_CSVP.PrototypeLetter, false);
				_CSVP.m_SendingUser = _CSVP.PrototypeLetter.LoadSendingUser();
				_CSVP.GetSSCandDPScolumns();

				while(true)
				{
					for(int ix = 0; ix < aTasks.Length; ix++)
					{
						// When a stop is requested, each live worker gets StopNow and no new batch
						// is read; the shutdown message is logged once.
						if(_CSVP.m_bStopNow)
						{
							if(!bTraceShutdown) 
							{ 
								FenveviaTracer.Info("() - Stop requested");
								bTraceShutdown = true;
							}
							if(aTasks[ix] != null) aTasks[ix].StopNow = true;
						}
						// A slot is reused only once its worker is null or has set Finished, which
						// happens after its counts were merged.
						if(aTasks[ix] == null || aTasks[ix].Finished) 
						{
							aTasks[ix] = null;
							if(!_CSVP.m_bStopNow && _CSVP.m_stmReader.Peek() >= 0)
							{
								FenveviaWebLetterInfo[] wliArray = _CSVP.ReadLetterBatch(
									_CSVP.PrototypeLetter,
									true,
									true);

								// Check address validity here to enable arrangement and to provide useful report to user
								_CSVP.CheckBatchAddressValidity(wliArray, _CSVP.m_OrgFlags, db);

								// Constructing the worker starts its thread at once, and it
								// captures LinesProcessed as its base line number, so the count
								// must be advanced after construction, not before.
								aTasks[ix] = new MksCsvBatchWorker(_CSVP, wliArray, ix, DbaseUtils.UserStatus.SuperAdmin);
								// Advances by the batch length so that the next batch's base line
								// number and validity report numbering continue from here.
								_CSVP.LinesProcessed += aTasks[ix].Length;
								Thread.Sleep(0);
							}
						}
						Thread.Sleep(0);
					}
					// Short sleep between passes over all slots to avoid busy spinning while
					// workers run.
					Thread.Sleep(10);
					// While data remains and no stop is requested, keep filling slots; only
					// afterwards wait for all workers to finish.
					if(_CSVP.m_stmReader.Peek() >= 0 && !_CSVP.m_bStopNow)
						continue;

					// The loop exits only when every slot is empty or finished, so the completion
					// callback comes after all saves end.
					if(_CSVP.AllFinished(aTasks))
						break;
				}
			}
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				FenveviaDatabase.Close(db);
			}

			FenveviaTracer.Trace("() - return. LinesProcessed={0}", _CSVP.LinesProcessed);
		}

		/// <summary>
		/// Checks address database for each address in array.
		/// </summary>
		/// <param name="_aWLI"></param>
		/// <param name="_OrgFlags"></param>
		protected string CheckBatchAddressValidity(FenveviaWebLetterInfo[] _aWLI, int _OrgFlags, FenveviaDatabase _dBase)
		{
			FenveviaTracer.Info("()");
			string sReport = "";
			int nLine = 0;
			DateTime startTime = DateTime.Now;
			FastPostCoder _dps = null;

		    try
		    {
                // The post-coder is created only when the organisation flags ask for the DPS
                // check, and is closed in the finally block.
                if (_OrgFlags.HasFlag(DbaseUtils.OrganisationFlags.CheckDPS))
                {
                    _dps = new FastPostCoder();
                }

                foreach (FenveviaWebLetterInfo wli in _aWLI)
                {
                    try
                    {
                        // Checking can change the letter, so later saving uses the checked
                        // address.
                        wli.CheckAddressValidity(_OrgFlags, false, _dBase, _dps);
                    }
                    catch (FenveviaPostLetterException ex) 
                    {
                        FenveviaTracer.Info(ex);
                        // Line numbers use LinesProcessed as the batch base plus the position in
                        // the batch, counting from 1.
                        sReport += string.Format(Resources.CSVfile_Error_On_Line + " {0}: {1}. {2}. {3}\r\n",
                            this.LinesProcessed + nLine + 1,
                            ex.Message, ex.Code, ex.InnerMessage);
                        // A rejected address counts as one error on the processor, through the
                        // lock in UpdateCounts.
                        UpdateCounts(0, 1, "");
                    }
                    nLine++;
                }
            }
			catch(Exception ex)
			{
				FenveviaTracer.Error(ex);
			}
			finally
			{
				// Any other exception ends the check for the rest of the batch, is only logged,
				// and the report built so far is returned.
				if(_dps != null)
				{
					_dps.Close();
					_dps = null;
				}
			}
			FenveviaTracer.Info("() - ({0}) returns ({1})", FenveviaTracer.TimeDiff(startTime), sReport);
			return sReport;
		}


		// EVENT HANDLERS

		protected bool AllFinished(MksCsvBatchWorker[] _aTasks)
		{
			// Empty slots count as finished, so an array of only nulls reports true.
			int nFinished = 0;
			for(int ix = 0; ix < _aTasks.Length; ix++)
				if(_aTasks[ix] == null || _aTasks[ix].Finished) nFinished++;
			return (nFinished == _aTasks.Length);
		}

		/// <summary>
		/// Thread-Safe variable update routine
		/// </summary>
		/// <param name="_success"></param>
		/// <param name="_error"></param>
		/// <param name="_sErr"></param>
		public void UpdateCounts(int _success, int _error, string _sErr)
		{
			// Locks the processor itself, because worker completions and address checks may update
			// the totals from different threads.
			lock(this)
			{
				this.SuccessCt += _success;
				this.ErrorCt += _error;
				this.ErrorMessage += _sErr;
			}
		}

	    // Former SubmitStraight file
        protected FenveviaWebLetterInfo[] ReadLetterBatch(
            FenveviaWebLetterInfo _wliPrototype,
            bool _bSubstituteVariables,
            bool _bCopyPdfFile)
        {
            FenveviaTracer.Trace("(bSubstituteVariables={0})", _bSubstituteVariables);
            int nLinesProcessed = 0;
            List<FenveviaWebLetterInfo> lstWebLetter = new List<FenveviaWebLetterInfo>();

            // Reads at most BatchSize lines; at end of stream it returns an empty array.
            while (m_stmReader.Peek() >= 0 && nLinesProcessed < BatchSize)
            {
                string sLine = ReadWholeLine();
                // The second argument is the line's position within this batch, not within the
                // file.
                string[] asFields = SplitLineIntoFields(sLine, nLinesProcessed);

                FenveviaWebLetterInfo wli = ProcessDataLine(asFields, _wliPrototype, HeaderColumns, _bSubstituteVariables, _bCopyPdfFile);
                lstWebLetter.Add(wli);
                nLinesProcessed++;

            }

            FenveviaTracer.Trace("() - returns {0} items", lstWebLetter.Count);
            return lstWebLetter.ToArray();
        }

        protected FenveviaWebLetterInfo ProcessDataLine(string[] _asFields, FenveviaWebLetterInfo _wliPrototype, string[] _asHeaders,
            bool _bSubstituteVariables, bool _bCopyPdfFile)
        {
            FenveviaTracer.Trace("(asFields={0}, [_wliPrototype={1}], _bSubstituteVariables={2}, _bCopyPdfFile={3})", string.Join("~", _asFields), _wliPrototype.ToString(), _bSubstituteVariables, _bCopyPdfFile);

            // Each line gets its own deep copy of the prototype, so substitutions never change the
            // shared prototype body.
            FenveviaWebLetterInfo wli = _wliPrototype.DeepCopy(_bCopyPdfFile);
            // The address is built from the whole field row using the postcode, SSC and DPS column
            // positions found from the header.
            wli.Address = new FenveviaAddressInfo(_asFields, PostCodeColumn, m_SSCcol, m_DPScol);

            // Only HTML letters get substitutions; other types keep the prototype body and get
            // only the new address.
            if (_wliPrototype.Type == DbaseUtils.LetterTypes.HTML)
            {
                if (_bSubstituteVariables && wli.Body.NotEmpty())
                {
                    // Each @Header@ token is replaced, without regard to case, by the HTML-encoded
                    // field at the same position; a header without a matching field gives a single
                    // space. For example, headers Name,Town and fields A&B give @name@ as A&amp;B
                    // and @Town@ as a space.
                    for (int ix = 0; ix < _asHeaders.Length; ix++)
                    {
                        try
                        {
                            // Ignore case to catch all user additions
                            wli.Body = wli.Body.ReplaceCaseInsensitive("@" + _asHeaders[ix] + "@", ix < _asFields.Length ? WebUtility.HtmlEncode(_asFields[ix]) : " ");
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            // Too few fields, extra fields are not a problem
                            FenveviaTracer.Info(ex);
                        }
                        catch (Exception ex)
                        {
                            FenveviaTracer.Error(ex);
                        }
                    }
                    // Built-in date and sender tokens are replaced after the CSV columns, so a CSV
                    // column with the same name as a built-in takes precedence.
                    SubstituteBuiltInVariables(wli, m_SendingUser);
                }
        
            }

            FenveviaTracer.Trace("() - return");
            return wli;
        }

        public static void SubstituteBuiltInVariables(FenveviaWebLetterInfo _WLI, FenveviaUserInfo _sendingUser)
        {
            // Ignore case to catch all user additions
            if (_WLI.Type != DbaseUtils.LetterTypes.HTML)
                return;

        	// The four date forms use the current local date: day month-name year, d-M-yyyy,
        	// month-name day year, and M-d-yyyy.
        	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_DATE + "@", DateTime.Now.ToString("d MMMM yyyy"));
        	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_DATEN + "@", DateTime.Now.ToString("d-M-yyyy"));
        	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_DATEUS + "@", DateTime.Now.ToString("MMMM d yyyy"));
        	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_DATEUSN + "@", DateTime.Now.ToString("M-d-yyyy"));
            // Without a sending user, the USER.* tokens stay in the body as written.
            if (_sendingUser != null)
            {
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_FIRSTNAME + "@", WebUtility.HtmlEncode(_sendingUser.FirstName));
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_LASTNAME + "@", WebUtility.HtmlEncode(_sendingUser.LastName));
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_EMAIL + "@", WebUtility.HtmlEncode(_sendingUser.Email));
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_TELEPHONE + "@", WebUtility.HtmlEncode(_sendingUser.Telephone));
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_MOBILE + "@", WebUtility.HtmlEncode(_sendingUser.Mobile));
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@" + CSV_SUBSTITUTE_JOBTITLE + "@", WebUtility.HtmlEncode(_sendingUser.JobTitle));
            	// The signature becomes an img tag whose path holds the organisation ID and the
            	// HTML-encoded image file name.
            	_WLI.Body = _WLI.Body.ReplaceCaseInsensitive("@"+CSV_SUBSTITUTE_SIGNATURE+"@", 
                    string.Format("<img src=\"organisations/{0}/signatures/{1}\" />",
                    _sendingUser.OrganisationID, WebUtility.HtmlEncode(_sendingUser.SignatureImage)));
            }
        }

        protected void ValidateHeaderLine(FenveviaWebLetterInfo _WLI, bool _bThrowErrors = false)
        {
            FenveviaTracer.Trace("()");
            // Every substitution variable used in the letter is compared with the header columns
            // of the CSV.
            string[] sSubstrings = _WLI.GetSubstitutionVariables();
            foreach (string s in sSubstrings)
            {
                // Ignore case to catch all user additions
                if(!s.IsOneOf(HeaderColumns))
                {
                    string sMessage = string.Format(Raldator.LibUtils.Properties.Resources.CSVfile_Insertion_Variable_No_Column_CSV, s);
                    if (_bThrowErrors)
                    {
                        throw new FenveviaInvalidCSVLineException(sMessage);
                    }
                    // Do not trace a warning if it is a known substart
                    if (!(s.Begins(CSV_SUBSTITUTE_DATE) || s.Begins(CSV_SUBSTITUTE_ID)))
                    {
                        // Variables without a column are only logged when throwing is off, and
                        // only when they are not DATE or USER. built-ins.
                        FenveviaTracer.Info("() - {0}", sMessage);
                    }
                }
            }
            FenveviaTracer.Trace("() - return");
        }

        public static new bool IsValidated(string _sCsvFilename)
        {
            // Hides the base check and always reports the file as validated.
            return true;
        }

        /// <summary>
        /// Saves one batch of letters on its own BackgroundWorker, started from the constructor;
        /// the dispatcher polls Finished and reads Length.
        /// </summary>
        protected class MksCsvBatchWorker
        {
            private FenveviaWebLetterInfo[] m_wliArray;
            private int m_ID;
            /// <summary>
            /// First line number of the batch minus one, used to number error lines in this
            /// worker's messages.
            /// </summary>
            private int m_BaseLineNum;
            private DbaseUtils.UserStatus m_UserStatusID;

            private FenveviaCsvFileProcessor m_Csvp;

            // properties
            public bool Finished;

            // constructor
            public MksCsvBatchWorker(FenveviaCsvFileProcessor _CSVP,
                FenveviaWebLetterInfo[] _aWLI, 
                int _ID,
                DbaseUtils.UserStatus _UserStatusID)
            {
                FenveviaTracer.Trace("(ID={0}, [BaseLine={1}, OrgID={2}, OrgFlags={3}], UserStatusID={4})", _ID, _CSVP.LinesProcessed, _CSVP.m_OrgID, _CSVP.m_OrgFlags, _UserStatusID.ToString());
                this.m_Csvp = _CSVP;
                this.m_wliArray = _aWLI;
                this.m_ID = _ID;
                // Snapshot taken before the dispatcher adds this batch's length to LinesProcessed.
                this.m_BaseLineNum = _CSVP.LinesProcessed;
                this.m_UserStatusID = _UserStatusID;
                this.StopNow = false;

                this.SuccessCt = 0;
                this.ErrorCt = 0;


                // Create a background worker thread. Needs to use invoke?
                BackgroundWorker _worker = new BackgroundWorker();
                _worker.DoWork += new DoWorkEventHandler(SaveBatchToDbase_doWork);
                _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                    (_sender, _e) => Worker_finished(this));
                // The processor instance is passed as the argument only for use in the
                // Worker_finished closure; the work itself uses this instance.
                _worker.RunWorkerAsync(this);
                FenveviaTracer.Trace("() - return");
            }

            // properties
            public int SuccessCt { get; protected set; }
            public int ErrorCt { get; protected set; }
            public string ErrorMessage { get; protected set; }
            public bool StopNow { get; set; }
            /// <summary>
            /// Number of letters in the batch, used by the dispatcher to advance LinesProcessed.
            /// </summary>
            public int Length { get { return m_wliArray.Length; } }


            // event handlers
            protected static void Worker_finished(MksCsvBatchWorker _CSBW)
            {
                // Counts are merged into the processor before Finished is set, so the dispatcher
                // never sees a finished worker whose counts are missing.
                _CSBW.m_Csvp.UpdateCounts(_CSBW.SuccessCt, _CSBW.ErrorCt, _CSBW.ErrorMessage);
                // This must be last for termination logic to work
                _CSBW.Finished = true;

            }

            // static methods
            protected static void SaveBatchToDbase_doWork(
                object _sender, 
                DoWorkEventArgs _e)
            {
                MksCsvBatchWorker _CSBW = (MksCsvBatchWorker)_e.Argument;
                // Resets Finished at the start of work; only Worker_finished sets it true again.
                _CSBW.Finished = false;
                FenveviaTracer.Info("([ID={0}, BaseLine={1}])", _CSBW.m_ID, _CSBW.m_BaseLineNum);
                FenveviaDatabase db = null;
                int nLine = 0;

                if(System.Threading.Thread.CurrentThread.Name == null)
                    System.Threading.Thread.CurrentThread.Name = "SaveBatch_" + _CSBW.m_ID.ToString();
                Utils.ChangeThreadPriority("CsvImporterThreadPriority");

                try
                {
                    db = FenveviaDatabase.Open();

                    foreach (FenveviaWebLetterInfo wli in _CSBW.m_wliArray)
                    {
                        try
                        {
                            // Each letter takes the prototype's left indent before its HTML body
                            // is turned into a PDF.
                            wli.LeftIndent = _CSBW.m_Csvp.PrototypeLetter.LeftIndent;
                            wli.ConvertHtmlBodyToPdf();

                            // Determine final status
                            if (wli.Status == DbaseUtils.LetterStatus.AwaitingImportPending
                                || _CSBW.m_Csvp.m_tpi.ForcePending || wli.Status == DbaseUtils.LetterStatus.Pending)
                            {
                                // A letter becomes Pending if it was awaiting import as pending,
                                // was already pending, or the template forces pending; all others
                                // become Queued.
                                wli.Status = DbaseUtils.LetterStatus.Pending;
                            }
                            else
                            {
                                wli.Status = DbaseUtils.LetterStatus.Queued;
                            }

                            // We call the base save here so as not to start the letter printing procedure as a thread,
                            // otherwise this prevents completion of many addresses and some just vanish.
                            wli.ID = 0; // Otherwise the base save will interpret this as an empty update, setting ID and not updating!
                            // SuccessCt rises only when the submit returns true; a false return
                            // counts neither as success nor as error.
                            if (wli.SubmitPostedLetter(
                                _CSBW.m_Csvp.m_OrgID,
                                _CSBW.m_UserStatusID,
                                _CSBW.m_Csvp.m_OrgFlags,
                                _CSBW.m_Csvp.m_tpi,
                                true, true, db))
                            {
                                _CSBW.SuccessCt++;
                            }
                        }
                        catch (FenveviaPostLetterException ex)
                        {
                            // Post-letter failures are counted and described with their file line
                            // number, and the batch goes on to the next letter.
                            _CSBW.ErrorCt++;
                            FenveviaTracer.Info(ex);
                            _CSBW.ErrorMessage += string.Format(Resources.CSVfile_Error_On_Line + " {0}: {1}. {2}. {3}\r\n",
                                _CSBW.m_BaseLineNum + nLine + 1,
                                ex.Message, ex.Code, ex.InnerMessage);
                        }

                        Thread.Sleep(0);
                        nLine++;
                        // Stop is checked after each letter, so a stop request ends the batch
                        // after the current letter.
                        if (_CSBW.StopNow)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception ends the rest of the batch and is only logged, without
                    // adding to ErrorCt.
                    FenveviaTracer.Error(ex);
                }
                finally
                {
                    FenveviaDatabase.Close(db);
                }

                FenveviaTracer.Trace("() - ID={0} return. [successCt={1}. errorCt={2}]", _CSBW.m_ID, _CSBW.SuccessCt, _CSBW.ErrorCt);
            }

        }   // class MksCsvBatchWorker

	}


}
