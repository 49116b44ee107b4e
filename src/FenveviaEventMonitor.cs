/*
 * Runs a background thread that, every Interval seconds, takes the messages gathered in a
 * FenveviaProgress buffer, may mail them as one report, and then starts a fresh buffer. Callers
 * feed the buffer through AddEvent and AddError while the thread runs. StartProcessing launches
 * the loop, and StopProcessing sets the flag that the loop polls. The exception monitor reads its
 * limit, interval and recipients from configuration, registers with FenveviaTracer so exception
 * messages reach the buffer, and mails only once the error count reaches MaxErrors.
 */
using System;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Threading;

namespace Raldator.LibUtils {
// ----------------------------------------------------------------
	public class FenveviaEventMonitor {
// ----------------------------------------------------------------
	  public FenveviaEventMonitor(int _Interval=300, string _sEmailTo="", string _sEmailSubj="") {
		  Interval  = _Interval;
		  m_Progress = new FenveviaProgress();
		  EmailTo = _sEmailTo;
		  EmailSubject = _sEmailSubj;
		  SmtpSender = new EmailSender();
	  }
	  public int Interval {get;set;}
	  public string EmailTo {get;set;}
	  public string EmailSubject {get;set;}
	  public EmailSender SmtpSender {get;set;}
	  
	  /// <summary>
	  /// Counts every line added since the last cycle, errors included, because the worker replaces
	  /// m_Progress after each interval; any exception reads as 0.
	  /// </summary>
	  public int Events {get {try {return m_Progress.Events;} catch {return 0;}}}
	  
	  protected FenveviaProgress m_Progress;
	  /// <summary>
	  /// Polled by WaitInterval and by the worker loops, so setting it ends the thread within about
	  /// one second.
	  /// </summary>
	  protected bool m_bStopNow;
	  
	  public virtual void StartProcessing() {
			ThreadStart starter = FenveviaEventMonitor_doWork;
			Thread backgroundthread = new Thread(starter);
			m_bStopNow = false;
			backgroundthread.Start();
	  }
	  public void StopProcessing() {
			m_bStopNow = true;
	  }
	  
	  // ----------------------------------------------------------------
	  public void AddEvent(string _sFormat, params object[] _aValues) {
	  // ----------------------------------------------------------------
		  try {
			  m_Progress.Add(_sFormat, _aValues);
		  }
		  catch {}
	  }
	  public void AddError(string _sFormat, params object[] _aValues) {
		  try {
			  m_Progress.AddError(_sFormat, _aValues);
		  }
		  catch {}
	  }

	  protected void WaitInterval() {
		  // Sleeps in one-second steps so a stop request is seen within a second; Interval 300
		  // means up to 300 checks of the flag.
		  for (int ii=0; ii < Interval; ii++) {
			  Thread.Sleep(1000);
			  if (m_bStopNow)
					return;
		  }
	  }
	  
	  protected void FenveviaEventMonitor_doWork() {
			while (!m_bStopNow) {
				try {
					WaitInterval();
					if (!m_bStopNow) {
						if (m_Progress.Events > 0) {
							FenveviaTracer.Trace("() - Timer expired. {0} Events in last {1} seconds", m_Progress.Events, Interval);
							// Mail goes out only when both a recipient and a subject are set;
							// otherwise the events are only traced, and the buffer is still
							// replaced.
							if (this.EmailTo.NotEmpty() && this.EmailSubject.NotEmpty()) {
								FenveviaTracer.Trace("() - Sending Events Report Email to {0}", this.EmailTo);
								SmtpSender.TrySend(EmailTo, EmailSubject, m_Progress.GetText());
							}
						}
						m_Progress = new FenveviaProgress();
					}
				}
				catch {}
			}
	  }
  }
  
  
// ----------------------------------------------------------------
	public class FenveviaExceptionMonitor : FenveviaEventMonitor {
// ----------------------------------------------------------------
	  public FenveviaExceptionMonitor(FenveviaConfigSettings _cfg) : base() {
		  this.MaxErrors = 20;
		  string sExceptionLimit = _cfg["ExceptionLimit"];
		  // ExceptionLimit reads as a count in minutes: "5 in 10" splits into "5" and "10", giving
		  // MaxErrors 5 and Interval 600 seconds. A value that does not split into exactly two
		  // parts, or a number that is not positive, keeps the defaults of 20 errors and 300
		  // seconds.
		  if (sExceptionLimit.NotEmpty()) {
			  string [] aLimitSplit = sExceptionLimit.Split(new string [] {"in"}, StringSplitOptions.RemoveEmptyEntries);
			  if (aLimitSplit.Length == 2) {
				  int iTemp = -1;
				  iTemp = aLimitSplit[0].Trim().jsParseInt();
				  if (iTemp > 0) this.MaxErrors = iTemp;
				  iTemp = aLimitSplit[1].Trim().jsParseInt();
				  if (iTemp > 0) this.Interval = iTemp * 60;
			  }
		  }
		  this.EmailTo = _cfg["ExceptionReportEmailTo"];
		  this.EmailSubject = _cfg["ExceptionReportEmailSubject"];
		  // From here on, FenveviaTracer.Error(Exception) passes each exception message to
		  // ExceptionTraceCallback, but only while the trace level is not Off.
		  FenveviaTracer.SetExceptionCallbackDelegate(new FenveviaTracer.ExceptionCallbackDelegate(this.ExceptionTraceCallback));
	  }
	  public int MaxErrors {get;set;}
	  
	  protected void ExceptionTraceCallback(string _sErr) {
		  m_Progress.AddError(_sErr);
	  }
	  
	  public override void StartProcessing() {
			ThreadStart starter = FenveviaExceptionMonitor_doWork;
			Thread backgroundthread = new Thread(starter);
			m_bStopNow = false;
			backgroundthread.Start();
	  }
	  
	  protected void FenveviaExceptionMonitor_doWork() {
			while (!m_bStopNow) {
				WaitInterval();
				if (!m_bStopNow) {
					// With fewer errors than MaxErrors, nothing is sent and the errors are dropped
					// with the buffer.
					if (m_Progress.Errors >= this.MaxErrors) {
						FenveviaTracer.Trace("() - Exception Report Timer expired. {0} Events in last {1} seconds", m_Progress.Errors, Interval);
						if (this.EmailTo.IsEmpty()) {
							this.EmailTo = "admin@reports.example";
						}
						string sSubject = this.EmailSubject;
						if (sSubject.IsEmpty()) {
							sSubject = string.Format("Exception Report from {0}.  {1} Errors in last interval", System.Environment.MachineName, m_Progress.Errors);
						}
						FenveviaTracer.Trace("() - Sending Exception Report Email to {0}", this.EmailTo);
						SmtpSender.TrySend(EmailTo, sSubject, m_Progress.GetText());
					}
					// The callback is detached while the buffer is swapped. Because the setter
					// takes the tracer lock, the swap waits for any callback already running, and
					// exceptions traced during the swap are not recorded.
					FenveviaTracer.SetExceptionCallbackDelegate(null);
					
					m_Progress = new FenveviaProgress();
					
					FenveviaTracer.SetExceptionCallbackDelegate(new FenveviaTracer.ExceptionCallbackDelegate(this.ExceptionTraceCallback));
				}
			}
	  }
  }
}
