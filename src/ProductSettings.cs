using System;
using System.IO;

namespace Raldator.LibUtils
{
	// The product's folders. Each of the five root folders comes from the appSettings key of
	// the same name ("DataFolder", "LogFolder", "TemplatesFolder", "OrganisationsFolder",
	// "CSVFilesFolder"); a relative value is taken from the application's base folder.
	// The per-organisation and per-output folders are sub-folders of them. Nothing here
	// creates a folder.
	public static class ProductSettings
	{
		// Product data: custcode.ttf, Whistl\Outbound, Whistl\Archive, the output queues.
		// Default: <application base>\Data.
		public static string DataFolder
		{
			get { return GetFolder("DataFolder", Path.Combine(ApplicationFolder, "Data")); }
		}

		// Trace files named without a folder. Default: <DataFolder>\Logs.
		public static string LogFolder
		{
			// The defaults of LogFolder, TemplatesFolder and CSVFilesFolder follow DataFolder, so
			// moving DataFolder moves them too unless they are set themselves.
			get { return GetFolder("LogFolder", Path.Combine(DataFolder, "Logs")); }
		}

		// LeadSheet.pdf (the batch header sheet). Default: <DataFolder>\Templates.
		public static string TemplatesFolder
		{
			get { return GetFolder("TemplatesFolder", Path.Combine(DataFolder, "Templates")); }
		}

		// The folder the web path ~/organisations maps to. Default: <application base>\organisations.
		public static string OrganisationsFolder
		{
			get { return GetFolder("OrganisationsFolder", Path.Combine(ApplicationFolder, "organisations")); }
		}

		// Uploaded address files, <letter id>.csv. Default: <DataFolder>\CSVFiles.
		public static string CSVFilesFolder
		{
			get { return GetFolder("CSVFilesFolder", Path.Combine(DataFolder, "CSVFiles")); }
		}

		// <OrganisationsFolder>\<id>\Letters: the organisation's submitted letters.
		public static string GetLettersFolder(int _OrgID)
		{
			return Path.Combine(GetOrganisationFolder(_OrgID), "Letters");
		}

		// <OrganisationsFolder>\<id>\Attachments: the organisation's attachments (inserts).
		public static string GetAttachmentsFolder(int _OrgID)
		{
			return Path.Combine(GetOrganisationFolder(_OrgID), "Attachments");
		}

		// <OrganisationsFolder>\<id>\AttachmentsTemp: uploads used once (custom attachments).
		// A sibling of Attachments, not inside it, so neither folder contains the other.
		public static string GetAttachmentsTempFolder(int _OrgID)
		{
			return Path.Combine(GetOrganisationFolder(_OrgID), "AttachmentsTemp");
		}

		// <OrganisationsFolder>\<id>\Backgrounds: the cache of background PDFs (F0001.pdf, C0001.pdf).
		public static string GetBackgroundsFolder(int _OrgID)
		{
			return Path.Combine(GetOrganisationFolder(_OrgID), "Backgrounds");
		}

		// <DataFolder>\OutputQueues\<id>: the print queue of an output; printed batches go to its Archive.
		public static string GetOutputQueueFolder(int _OutputID)
		{
			return Path.Combine(DataFolder, "OutputQueues", _OutputID.ToString());
		}

		private static string ApplicationFolder
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		private static string GetOrganisationFolder(int _OrgID)
		{
			return Path.Combine(OrganisationsFolder, _OrgID.ToString());
		}

		/// <summary>
		/// Settings are re-read on every access; nothing is cached. A blank value falls back to the
		/// default. Path.Combine returns a rooted value unchanged and puts a relative one under the
		/// application base. E.g. with base C:\App\, "Data2" gives C:\App\Data2 and "D:\Data" gives
		/// D:\Data.
		/// </summary>
		private static string GetFolder(string _sKey, string _sDefault)
		{
			string sFolder = new FenveviaConfigSettings()[_sKey].Trim();
			if (sFolder.IsEmpty())
				return _sDefault;
			return Path.Combine(ApplicationFolder, sFolder);
		}
	} // ProductSettings
} // Raldator.LibUtils
