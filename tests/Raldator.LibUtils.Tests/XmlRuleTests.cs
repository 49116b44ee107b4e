/*
 * Runs XML rule attachments at the onPreSubmit, onSubmit and onRelease stages on letters stored
 * through the IntakeTests helpers, and checks the results. Most results are checked on a letter
 * reloaded from the database. StageRecorder is an outside processor that a test loads from this
 * assembly's path, through an appSettings value of the form "path!type". It marks each stage it
 * reaches in the letter's Name. The other rules read text through scan boxes over the letter's
 * lines at 120 and 130 mm. They send e-mail, combine addressees, change letter options, append
 * PDFs and test conditions.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;
using static Raldator.LibUtils.Tests.IntakeTests;

namespace Raldator.LibUtils.Tests
{
	/// <summary>An outside rule processor, loaded by LoadExternalXmlAttachmentProcessor from this DLL by path: notes each stage in the letter's name.</summary>
	public class StageRecorder : FenveviaXmlAttachmentProcessor
	{
		/// <summary>
		/// Create is the factory the loader calls, so the constructor can stay private. Each
		/// override appends its stage to the letter's Name and returns 0.
		/// </summary>
		StageRecorder(FenveviaLetterInfo _li) : base(_li) { }
		public static FenveviaXmlAttachmentProcessor Create(FenveviaLetterInfo _li) { return new StageRecorder(_li); }
		public override int OnPreSubmit(XmlNode _x) { m_Parent.Name += "pre;"; return 0; }
		public override int OnSubmit(XmlNode _x) { m_Parent.Name += "submit;"; return 0; }
		public override int OnRelease(XmlNode _x) { m_Parent.Name += "release;"; return 0; }
	}

	/// <summary>Group E: the XML rule processors at their stages.</summary>
	public class XmlRuleTests
	{
		/// <summary>
		/// Each box is x, y, width, height in mm. The first spans 114 to 122 mm down the page,
		/// which covers a baseline at 120.
		/// </summary>
		const string Line1 = "15,114,150,8", Line2 = "15,124,150,8"; // scan boxes (mm) over the texts at 120 and 130 mm

		public XmlRuleTests()
		{
			// The date read in ScanHelpersOnATestPdf is parsed under en-GB.
			TestEnv.BritishCulture();
		}

		// each stage reaches the letter's own rule and the template's, the processor coming from a DLL by path
		[Fact]
		public void StagesRunExternalProcessorOfLetterAndTemplate()
		{
			string dir = TestEnv.NewFolder("e7");
			// The value is the assembly path and the type's full name, joined by '!'. Rules name
			// the value by its key.
			using (TestEnv.Settings("StageRecorder", typeof(StageRecorder).Assembly.Location + "!" + typeof(StageRecorder).FullName))
			{
				// An empty Name makes the recorded stage list the whole of it.
				var li = new FenveviaLetterInfo(Path.Combine(dir, "l.pdf"), OrgID) { Name = "" };
				string stages = "<onPreSubmit/><onSubmit/><onRelease/>";
				li.Attachments.Add(Rule(dir, "external", stages, " key=\"StageRecorder\""));
				var tpi = new FenveviaTemplateInfo(0, OrgID);
				tpi.Attachments.Add(Rule(dir, "external", "<onSubmit/>", " key=\"StageRecorder\""));
				// A rule whose key has no setting adds no stage.
				tpi.Attachments.Add(Rule(dir, "external", stages, " key=\"NoSuchKey\""));

				li.ProcessXmlAttachments("onPreSubmit", tpi);
				li.ProcessXmlAttachments("onSubmit", tpi);
				// With no template passed, only the letter's own rule runs at release. The result
				// is pre, then submit from the letter and submit from the template, then release.
				li.ProcessXmlAttachments("onRelease");

				Assert.Equal("pre;submit;submit;release;", li.Name);
			}
		}

		// values captured at submit, the e-mail sent at release
		[Fact]
		public void EmailRuleCapturesAtSubmitAndSendsAtRelease()
		{
			string dir = TestEnv.NewFolder("e2");
			var wli = StoredLetter(dir, new[] { "Mr Bob Jones", "1 High Street", "Taunton", "TA1 1JJ" }, "Email: bob@example.test", "Your balance is nil");
			string rule = $"<onSubmit><emailTo scan=\"{Line1}\" rightOf=\"Email:\"/><emailSubject>Letter posted</emailSubject><emailBody scan=\"{Line2}\"/></onSubmit><onRelease><sendEmail/></onRelease>";
			wli.Attachments.Add(Rule(dir, "email", rule));
			wli.ProcessXmlAttachments("onSubmit");
			// submitted again with a new subject: the new value replaces the stored one
			wli.Attachments[0] = Rule(dir, "email", rule.Replace("Letter posted", "Letter posted again"));
			wli.ProcessXmlAttachments("onSubmit");

			// Reloading leaves only what submit stored. The rule is added again so onRelease has
			// something to run.
			FenveviaLetterInfo released = Reload(wli.ID);
			released.Attachments.Add(wli.Attachments[0]);
			using (var sink = new SmtpSink().ServeEmailTypes())
			{
				// Nothing was sent at submit.
				Assert.Empty(sink.Messages);
				released.ProcessXmlAttachments("onRelease");
				SmtpSinkMessage mail = sink.WaitForMessages(1).Single();
				Assert.Equal(new[] { "bob@example.test" }, mail.Recipients);
				Assert.Equal("Letter posted again", mail.Subject.Trim());
				Assert.Equal("Your balance is nil", mail.Body.Trim());
			}
		}

		[Fact]
		public void CombinerGivesOneAddresseeOneHash()
		{
			string dir = TestEnv.NewFolder("e4");
			var a = StoredLetter(dir, new[] { "Mr Bob Jones", "1 High Street", "Taunton", "TA1 1JJ" }, "FIRST PAGE");
			// Differences in case and extra spaces don't change the hash. A different addressee at
			// the same address does, as c shows.
			var b = StoredLetter(dir, new[] { "MR BOB JONES", "1 High  Street", "TAUNTON", "TA1 1JJ" });
			var c = StoredLetter(dir, new[] { "Mrs Ann Jones", "1 High Street", "Taunton", "TA1 1JJ" });
			FenveviaAttachmentInfo rule = Rule(dir, "combiner", $"<onSubmit><combineAddress/><topmost scan=\"{Line1}\" contains=\"FIRST\"/></onSubmit>");
			foreach (var li in new[] { a, b, c })
			{
				li.Attachments.Add(rule);
				li.ProcessXmlAttachments("onSubmit");
			}

			Assert.NotEqual(0, a.CombineHash);
			Assert.Equal(a.CombineHash, b.CombineHash);
			Assert.NotEqual(a.CombineHash, c.CombineHash);
			// Only the letter whose scan box contains "FIRST" is marked as the topmost.
			Assert.True(a.CombinedTopmost && !b.CombinedTopmost);
			// The hash is saved with the letter, so a reload gives it back.
			Assert.Equal(a.CombineHash, Reload(b.ID).CombineHash);
		}

		// the rule's changes saved, the output reselected for them
		[Fact]
		public void ChangeOptionsRuleChangesClassAndOutput()
		{
			string dir = TestEnv.NewFolder("e5");
			Outputs();
			var wli = StoredLetter(dir, new[] { "Mr Bob Jones", "1 High Street", "Taunton", "TA1 1JJ" }, "URGENT: reply today");
			wli.Attachments.Add(Rule(dir, "changeOptions", $"<onSubmit><letterClass scan=\"{Line1}\" contains=\"urgent\">first</letterClass>" +
				$"<letterColour scan=\"{Line1}\" contains=\"COLOUR\">colour</letterColour><reselectOutput>true</reselectOutput></onSubmit>"));

			// "URGENT" matches "urgent" whatever the case, which makes the letter first class.
			// "COLOUR" isn't found, so Colour stays off.
			wli.ProcessXmlAttachments("onSubmit");

			FenveviaLetterInfo back = Reload(wli.ID);
			Assert.True(back.FirstClass);
			Assert.False(back.Colour);
			// The output is reselected from OutputSelection: first class maps to 615.
			Assert.Equal(615, back.OutputID);
		}

		static void Outputs()
		{
			// Clears the organisation's selections, adds outputs 615 and 616 if they are missing,
			// and maps first class to 615 and other letters to 616.
			TestEnv.Sql("DELETE FROM OutputSelection WHERE OrganisationID = " + OrgID + "; INSERT IGNORE INTO Outputs (OutputID, Name, Active, MailsortID, EnvelopeID) VALUES (615, 'First', 1, 1, 1), (616, 'Second', 1, 1, 1);" +
				$"INSERT INTO OutputSelection (OrganisationID, FirstClass, OutputID) VALUES ({OrgID}, 1, 615), ({OrgID}, 0, 616);");
		}

		[Fact]
		public void AppendPdfRuleAddsSheetsInsertAndBackground()
		{
			string dir = TestEnv.NewFolder("e6");
			Outputs();
			TestPdf.Write(Path.Combine(dir, "leaf.pdf"), TestPdf.A4, 3);
			TestPdf.Write(Path.Combine(dir, "bg.pdf"), TestPdf.A4, 1);
			var wli = StoredLetter(dir, new[] { "Mr Bob Jones", "1 High Street", "Taunton", "TA1 1JJ" }, "Please see leaflet");
			// A starting output that the reselection must replace.
			wli.OutputID = 10;
			wli.Attachments.Add(Rule(dir, "appendPdf", $"<onSubmit><pdfPath>{dir}</pdfPath><appendPdf insertRef=\"LEAF1\">leaf.pdf</appendPdf>" +
				$"<appendPdf useAsBackground=\"true\">bg.pdf</appendPdf><appendPdf><condition scan=\"{Line1}\" contains=\"invoice\"/>leaf.pdf</appendPdf><reselectOutput>true</reselectOutput></onSubmit>"));

			// The third appendPdf has a condition that fails because "invoice" isn't on the
			// letter, so only two attachments are added after the rule.
			wli.ProcessXmlAttachments("onSubmit");

			Assert.Equal(3, wli.Attachments.Count);
			FenveviaAttachmentInfo leaf = wli.Attachments[1], bg = wli.Attachments[2];
			Assert.Equal(Path.Combine(dir, "leaf.pdf"), leaf.PdfFileName);
			Assert.True(leaf.PrintAsInsert && !leaf.UseAsBackground);
			Assert.Equal("LEAF1", leaf.InsertReference);
			Assert.True(bg.UseAsBackground);
			FenveviaLetterInfo back = Reload(wli.ID);
			// The letter's one sheet plus the three leaflet pages printed duplex on two sheets
			// make 3.
			Assert.Equal(3, back.RequiredSheets); // one sheet + three pages duplex
			Assert.Equal(616, back.OutputID);
		}

		[Fact]
		public void ScanHelpersOnATestPdf()
		{
			string pdf = TestPdf.Write(Path.Combine(TestEnv.NewFolder("e8"), "s.pdf"), TestPdf.A4, 2,
				TestPdf.Mm(20, 120, "Our ref: AB-12345/X"), TestPdf.Mm(20, 130, "Dated 3rd March 2023, thanks"), TestPdf.Mm(20, 120, "Page two ref: 777", 2));
			var rc1 = new System.Drawing.Rectangle(15, 114, 150, 8);
			var reader = new PdfReader(pdf);
			try
			{
				// RightOf takes the text after "ref:". With the fifth argument true the result is
				// cut to "12345" from "AB-12345/X".
				Assert.Equal("12345", FenveviaXmlAttachmentProcessor.ScanAndExtractElementText(rc1, false, "ref:", FenveviaXmlAttachmentProcessor.ExtractTextType.RightOf, true, 0, false, false, reader));
				// Extract with length 4 keeps the first four characters after the match.
				Assert.Equal("AB-1", FenveviaXmlAttachmentProcessor.ScanAndExtractElementText(rc1, false, "ref:", FenveviaXmlAttachmentProcessor.ExtractTextType.Extract, false, 4, false, false, reader));
				Assert.Equal("Our", FenveviaXmlAttachmentProcessor.ScanAndExtractElementText(rc1, false, " ref", FenveviaXmlAttachmentProcessor.ExtractTextType.LeftOf, false, 0, false, false, reader));
				// The last argument reads page 2 with the same box.
				Assert.Equal("777", FenveviaXmlAttachmentProcessor.ScanAndExtractElementText(rc1, false, "ref:", FenveviaXmlAttachmentProcessor.ExtractTextType.RightOf, true, 0, false, false, reader, 2));
				// With no match text, the seventh argument true gives text that parses as a date.
				string date = FenveviaXmlAttachmentProcessor.ScanAndExtractElementText(new System.Drawing.Rectangle(15, 124, 150, 8), false, "", FenveviaXmlAttachmentProcessor.ExtractTextType.None, false, 0, true, false, reader);
				Assert.Equal(new DateTime(2023, 3, 3), DateTime.Parse(date));

				var p = new FenveviaXmlCustomDataAttachmentProcessor(null, true);
				var doc = new XmlDocument();
				doc.LoadXml($"<x><a><condition scan=\"{Line1}\" contains=\"REF\"/><condition scan=\"{Line2}\" notContains=\"2019\"/></a>" +
					$"<b><condition scan=\"{Line1}\" contains=\"invoice\"/></b><c><condition scan=\"{Line2}\" notContains=\"March\"/></c></x>");
				// Every condition in a node must hold. "REF" is found whatever its case, and
				// "2019" is absent.
				Assert.True(p.TestConditionNodes(doc.SelectSingleNode("x/a"), reader));
				Assert.False(p.TestConditionNodes(doc.SelectSingleNode("x/b"), reader));
				Assert.False(p.TestConditionNodes(doc.SelectSingleNode("x/c"), reader));
			}
			finally { reader.Close(); }
		}
	}
}
