// The library's example: the caller's part of posting one PDF letter (what the web site does with an upload).
// Usage: mono Raldator.LibUtils.Example.exe <letter.pdf> <organisation ID>
// Settings come from Raldator.LibUtils.Example.exe.config (example/App.config); the database is set up as README.md says.
using System;
using System.IO;
using Raldator.LibUtils;

namespace Raldator.LibUtils.Example
{
	public static class Program
	{
		public static int Main(string[] _asArgs)
		{
			int iOrgID = 0;
			if (_asArgs.Length != 2 || !File.Exists(_asArgs[0]) || !int.TryParse(_asArgs[1], out iOrgID))
			{
				Console.Error.WriteLine("Usage: mono Raldator.LibUtils.Example.exe <letter.pdf> <organisation ID>");
				return 2;
			}

			FenveviaDatabase lDBase = null;
			try
			{
				lDBase = FenveviaDatabase.Open();

				FenveviaOrganisationInfo lOrg = new FenveviaOrganisationInfo(iOrgID);
				lOrg.LoadFromDbase(lDBase);
				if (MyExtensions.IsEmpty(lOrg.Name))
				{
					Console.Error.WriteLine("No organisation {0} in the database.", iOrgID);
					return 2;
				}

				// The library works on the letter's own file (stamping replaces it): hand it a copy of the upload.
				string sPdfFile = Utils.GetLocalTempFileName(".pdf");
				File.Copy(_asArgs[0], sPdfFile);
				FenveviaWebLetterInfo lLetter = new FenveviaWebLetterInfo(sPdfFile, 0, iOrgID);

				// Address from the envelope's window on page 1 (no template: the library's default envelope), checked with the organisation's flags.
				lLetter.LoadAndValidatePdfFile(lOrg.Flags, null, false, false, lDBase);
				lLetter.Name = lLetter.Address.Recipient;

				// Stamp the address found onto the letter in the same envelope's window (the SSC/DPS text, UID and barcodes are the output's choice at print time).
				lLetter.StampAddress(FenveviaEnvelopeInfo.AUTOSELECT_ID, false, false, DbaseUtils.SortBarcode.None, lDBase, '9');

				// Keep the stamped file in the organisation's letters folder and store the letter.
				Utils.CreateDirectoryIfNotExists(ProductSettings.GetLettersFolder(iOrgID));
				lLetter.MoveFileToLettersFolder(iOrgID);
				lLetter.SaveToDbase(DbaseUtils.UserStatus.User, lDBase);

				Console.WriteLine("Letter ID:  {0}", lLetter.ID);
				Console.WriteLine("Address:    {0}", lLetter.Address.ToString("-P").Replace(FenveviaAddressInfo.ToStringSeparator, ", "));
				Console.WriteLine("Postcode:   {0}", lLetter.Address.PostCode);
				Console.WriteLine("SSC:        {0}", lLetter.Address.SSC);
				Console.WriteLine("Paper:      {0}", lLetter.Paper.Size);
				Console.WriteLine("Pages:      {0}", lLetter.Pages);
				Console.WriteLine("Stamped:    {0}", lLetter.PdfFileName);
				return 0;
			}
			catch (FenveviaPostLetterException _e)
			{
				Console.WriteLine("Refused:    {0}", _e.Code);
				Console.WriteLine("Message:    {0}", _e.Message);
				Console.WriteLine("Reason:     {0}", _e.InnerMessage);
				return 1;
			}
			finally
			{
				FenveviaDatabase.Close(lDBase);
			}
		}
	}
}
