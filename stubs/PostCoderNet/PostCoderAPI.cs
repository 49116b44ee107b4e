// Small replacement of the Allies Computing PostCoder API (Royal Mail PAF address matcher, Allies.PostCoderNet.PostCoderAPI)
// used by Raldator.LibUtils, written from its callers (src/FastPostCoder.cs, src/PostcoderUtils.cs).
// It matches addresses against a small CSV address file instead of PAF, and it is never licensed.
//
// Set-up (what the callers do): the registry value HKLM\Software\Allies Computing\PostCoder API\InstallDir names a folder,
// ending in a separator; the caller appends "pcutils.ctl" and passes that path to Init. (Mono keeps its own registry:
// HKLM lives under /etc/mono/registry, or under $MONO_REGISTRY_PATH if set, also in-process before the first registry use;
// Microsoft.Win32.Registry.SetValue writes it.)
//
// Control file pcutils.ctl: text lines KEY=VALUE; blank lines and lines starting with # or ; are ignored. The one key read is
//   AddressFile=<path of the CSV file>   (a relative path is taken from the control file's folder)
//
// CSV address file: UTF-8, comma separated, fields may be "quoted" ("" inside quotes is a quote). The first line is a header
// naming the columns, in any order, case and spaces ignored:
//   Organisation, Premises, Street, Locality, PostTown, County, Postcode, DPS
// Postcode and DPS are required; the others may be left out or empty. One line per delivery point, e.g.
//   Organisation,Premises,Street,Locality,PostTown,County,Postcode,DPS
//   ,12,HIGH STREET,,TAUNTON,SOMERSET,TA1 1JJ,1A
//   ACME LTD,14,HIGH STREET,,TAUNTON,SOMERSET,TA1 1JJ,1B
// Premises is the house number or name ("12", "ROSE COTTAGE"); DPS is the delivery point suffix ("1A").
// Lines with the same Postcode and Street (and Locality, PostTown) form one group: a candidate of a match, whose premises,
// in file order, are numbered 0, 1, 2... (this index is the "dps"/"dpno" the methods take and give).
//
// Licence: Init loads the data but always answers NotLicensed (1200), never 0, 1235 or 1262; GetLastErrMsg then says it is
// not licensed. No setting, key or method makes it report licensed. The matching methods work on the loaded data anyway.
// Other Init codes: 1101 no control file, 1102 control file names no readable AddressFile, 1103 bad CSV.
//
// Matching (RapidAddress, MatchAny, MatchAddress): the address is split into lines at newlines and commas; its postcode is
// found; groups are scored 0..100 (postcode 40, street 30 or 15 if the group has none, post town 20, locality 10, also
// when the group has none; GetMatchScore gives it) and the premises of a group is found from an address line equal to it, starting with it and a space,
// or equal to its organisation. Results: begin = number of candidates, dpid = 0 (index of the best candidate), dps = its
// premises index or -1. Every dpid argument of the other methods is an index into the last match's candidates.
// Return codes (MatchAny/MatchAddress; they follow FenveviaAddressInfo.AddressConfidence):
//   1 matched in the postcode given, 2 matched by street and town in another postcode (postcode corrected, see GetTag "PCD:";
//   also when the postcode given exists but its streets are not the one given while another postcode's is),
//   3 several candidates equally good (not unique), 4 poor (only the town or postcode district is known), 5 not found,
//   -1 not initialised. RapidAddress looks up by the postcode given only: 0 matched there (street agrees or the group has
//   none), 1 matched on the postcode though the street given differs, 3 not unique, 5 postcode not found (it never answers 2
//   or 4: the postcode-corrected and poor cases come from MatchAny, which callers try next).
// GetPremsForPC: the group's postcode and its premises (Premises, or Organisation if none), CR LF separated; returns the count.
// GetThorough: "[ORGANISATION, ][12 ]STREET, LOCALITY, POST TOWN, COUNTY, POSTCODE" (empty parts left out; with the
// organisation and premises only when dps names one; a premises starting with a digit goes before the street).
// GetTag tags: "DPX:" DPS suffix, "PCD:" postcode (any other gives ""); it returns the value's length.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Allies.PostCoderNet
{
	public class PostCoderAPI
	{
		const short NoControlFile = 1101, NoAddressFile = 1102, BadAddressFile = 1103, NotLicensed = 1200, NotInitialised = 1300;

		sealed class Row { public string Organisation = "", Premises = "", Dps = ""; }
		sealed class Group { public string Postcode = "", Street = "", Locality = "", PostTown = "", County = ""; public List<Row> Rows = new List<Row>(); }
		sealed class Candidate { public Group G; public int Score, Prem = -1; public bool StreetHit, TownHit; }

		List<Group> groups;
		List<Candidate> cands = new List<Candidate>();
		string lastErr = "";
		short lastCode;

		public short Init(string controlFile)
		{
			Close();
			if (string.IsNullOrEmpty(controlFile) || !File.Exists(controlFile)) return Fail(NoControlFile, "Control file not found: '" + controlFile + "'");
			string csv = null;
			foreach (string raw in File.ReadAllLines(controlFile))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.Length == 0 || line[0] == '#' || line[0] == ';' || eq < 0) continue;
				if (line.Substring(0, eq).Trim().Equals("AddressFile", StringComparison.OrdinalIgnoreCase)) csv = line.Substring(eq + 1).Trim().Trim('"');
			}
			if (!string.IsNullOrEmpty(csv) && !Path.IsPathRooted(csv)) csv = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(controlFile)), csv);
			if (string.IsNullOrEmpty(csv) || !File.Exists(csv)) return Fail(NoAddressFile, "Address file not found: '" + csv + "' (set AddressFile= in " + controlFile + ")");
			try { groups = Load(csv); }
			catch (Exception e) { groups = null; return Fail(BadAddressFile, "Address file " + csv + " could not be read: " + e.Message); }
			return Fail(NotLicensed, "PostCoder is not licensed on this machine: no valid licence is installed (" + groups.Sum(g => g.Rows.Count) + " addresses loaded)");
		}

		public void Close() { groups = null; cands = new List<Candidate>(); }

		public void GetLastErrMsg(ref string message, ref short errorCode) { message = lastErr; errorCode = lastCode; }

		public short RapidAddress(string address, ref short begin, ref int dpid, ref short dps, ref string data, ref string dataOut)
		{
			short r = Match(address, ref begin, ref dpid, ref dps, true);
			if (cands.Count > 0) { string t = ""; GetThorough(0, dps, ref t); dataOut = t; }
			return r == 1 ? (cands[0].StreetHit || cands[0].G.Street.Length == 0 ? (short)0 : (short)1) : r;
		}

		public short MatchAny(string address, ref short begin, ref int dpid, ref short dps) { return Match(address, ref begin, ref dpid, ref dps, false); }

		public short MatchAddress(string address, ref short begin, ref int dpid, ref short dps) { return Match(address, ref begin, ref dpid, ref dps, false); }

		public int GetMatchScore(int index) { return index >= 0 && index < cands.Count ? cands[index].Score : 0; }

		public int GetPremsForPC(int dpid, ref string firstPostCode, ref string allPremises)
		{
			Group g = At(dpid);
			if (g == null) { firstPostCode = ""; allPremises = ""; return 0; }
			firstPostCode = g.Postcode;
			allPremises = string.Join("\r\n", g.Rows.Select(r => r.Premises.Length > 0 ? r.Premises : r.Organisation));
			return g.Rows.Count;
		}

		/// <summary>The address, comma separated, postcode last: with its organisation and premises if dps names one.</summary>
		public void GetThorough(int dpid, short dps, ref string address)
		{
			Group g = At(dpid);
			if (g == null) { address = ""; return; }
			Row r = RowAt(g, dps);
			var parts = new List<string>();
			string street = g.Street;
			if (r != null)
			{
				parts.Add(r.Organisation);
				if (r.Premises.Length > 0 && char.IsDigit(r.Premises[0]) && street.Length > 0) street = r.Premises + " " + street;
				else parts.Add(r.Premises);
			}
			parts.AddRange(new[] { street, g.Locality, g.PostTown, g.County, g.Postcode });
			address = string.Join(", ", parts.Where(p => p.Length > 0));
		}

		public int GetTag(int dpid, short dps, string tag, ref string value)
		{
			string t = (tag ?? "").ToUpperInvariant();
			if (t == "PCD:") value = At(dpid)?.Postcode ?? "";
			else if (t == "DPX:") value = RowAt(At(dpid), dps)?.Dps ?? "";
			else value = "";
			return value.Length;
		}

		// ---- matching -------------------------------------------------------------------------------------------
		static readonly Regex PostcodeRx = new Regex(@"\b([A-Z]{1,2}[0-9][A-Z0-9]?) ?([0-9][A-Z]{2})\b");

		short Match(string address, ref short begin, ref int dpid, ref short dps, bool byPostcodeOnly)
		{
			cands = new List<Candidate>(); begin = 0; dpid = 0; dps = -1;
			if (groups == null) { Fail(NotInitialised, "PostCoder is not initialised"); return -1; }
			var lines = (address ?? "").Split('\n', '\r', ',').Select(Norm).Where(l => l.Length > 0).ToList();
			string pc = null;
			for (int i = lines.Count - 1; i >= 0 && pc == null; i--)
			{
				Match m = PostcodeRx.Match(lines[i]);
				if (!m.Success) continue;
				pc = m.Groups[1].Value + " " + m.Groups[2].Value;
				string rest = Norm(lines[i].Remove(m.Index, m.Length));
				if (rest.Length > 0) lines[i] = rest; else lines.RemoveAt(i);
			}
			var scored = groups.Select(g => Score(g, pc, lines)).ToList();
			short code;
			List<Candidate> pcs = Order(scored.Where(c => pc != null && c.G.Postcode == pc).ToList());
			List<Candidate> st = Order(scored.Where(c => c.StreetHit && c.TownHit && (pc == null || c.G.Postcode != pc)).ToList());
			if (pcs.Count > 0 && (byPostcodeOnly || pcs[0].StreetHit || st.Count == 0)) { cands = pcs; code = Unique(cands) ? (short)1 : (short)3; }
			else if (byPostcodeOnly) code = 5;
			else
			{
				if (st.Count > 0) { cands = st; code = Unique(cands) ? (short)2 : (short)3; }
				else if (scored.Any(c => c.TownHit) || (pc != null && groups.Any(g => g.Postcode.Split(' ')[0] == pc.Split(' ')[0]))) code = 4;
				else code = 5;
			}
			if (cands.Count > 0) { begin = (short)Math.Min(cands.Count, short.MaxValue); dps = (short)cands[0].Prem; }
			return code;
		}

		static List<Candidate> Order(List<Candidate> l) { return l.OrderByDescending(c => c.Score).ThenByDescending(c => c.Prem >= 0 ? 1 : 0).ToList(); }

		static bool Unique(List<Candidate> l) { return l.Count == 1 || l[0].Score > l[1].Score || (l[0].Prem >= 0 && l[1].Prem < 0); }

		static Candidate Score(Group g, string pc, List<string> lines)
		{
			var c = new Candidate { G = g };
			string street = Norm(g.Street), town = Norm(g.PostTown), loc = Norm(g.Locality);
			c.Prem = FindPremises(g, lines);
			c.StreetHit = street.Length > 0 ? lines.Any(l => Has(l, street)) : c.Prem >= 0;
			c.TownHit = town.Length > 0 && lines.Any(l => Has(l, town));
			c.Score = (pc != null && g.Postcode == pc ? 40 : 0) + (street.Length == 0 ? 15 : c.StreetHit ? 30 : 0) + (c.TownHit ? 20 : 0) + (loc.Length == 0 || lines.Any(l => Has(l, loc)) ? 10 : 0);
			return c;
		}

		static int FindPremises(Group g, List<string> lines)
		{
			int best = -1, bestLen = 0;
			for (int j = 0; j < g.Rows.Count; j++)
			{
				string p = Norm(g.Rows[j].Premises), o = Norm(g.Rows[j].Organisation);
				int len = (p.Length > 0 && lines.Any(l => l == p || l.StartsWith(p + " "))) ? p.Length : 0;
				if (o.Length > 0 && lines.Any(l => l == o)) len += o.Length;
				if (len > bestLen) { best = j; bestLen = len; }
			}
			return best;
		}

		static bool Has(string line, string words) { return (" " + line + " ").Contains(" " + words + " "); }

		static readonly Dictionary<string, string> Abbrev = new Dictionary<string, string> {
			{ "RD", "ROAD" }, { "AVE", "AVENUE" }, { "AV", "AVENUE" }, { "LN", "LANE" }, { "DR", "DRIVE" }, { "CL", "CLOSE" },
			{ "CRES", "CRESCENT" }, { "PL", "PLACE" }, { "SQ", "SQUARE" }, { "TER", "TERRACE" }, { "TCE", "TERRACE" },
			{ "GDNS", "GARDENS" }, { "GRN", "GREEN" }, { "CT", "COURT" }, { "PDE", "PARADE" }, { "HWY", "HIGHWAY" } };

		/// <summary>Upper case, punctuation to spaces, single spaces, common street abbreviations written out ("ST" only as the last word).</summary>
		static string Norm(string s)
		{
			var sb = new StringBuilder();
			foreach (char ch in (s ?? "").ToUpperInvariant()) sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
			string[] w = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < w.Length; i++)
			{
				if (Abbrev.TryGetValue(w[i], out string full) && i > 0) w[i] = full;
				else if (w[i] == "ST" && i > 0 && i == w.Length - 1) w[i] = "STREET";
			}
			return string.Join(" ", w);
		}

		Group At(int dpid) { return dpid >= 0 && dpid < cands.Count ? cands[dpid].G : null; }

		static Row RowAt(Group g, int dps) { return g != null && dps >= 0 && dps < g.Rows.Count ? g.Rows[dps] : null; }

		short Fail(short code, string message) { lastCode = code; lastErr = message; return code; }

		// ---- the CSV address file -------------------------------------------------------------------------------
		static List<Group> Load(string path)
		{
			List<List<string>> rows = ReadCsv(File.ReadAllText(path, Encoding.UTF8));
			if (rows.Count == 0) throw new InvalidDataException("no header line");
			List<string> head = rows[0].Select(h => Regex.Replace(h, @"[\s_]", "").ToUpperInvariant()).ToList();
			Func<string[], int> col = names => head.FindIndex(h => names.Contains(h));
			int iOrg = col(new[] { "ORGANISATION", "ORGANIZATION" }), iPrem = col(new[] { "PREMISES" }), iStreet = col(new[] { "STREET" }),
				iLoc = col(new[] { "LOCALITY" }), iTown = col(new[] { "POSTTOWN", "TOWN" }), iCounty = col(new[] { "COUNTY" }),
				iPc = col(new[] { "POSTCODE" }), iDps = col(new[] { "DPS" });
			if (iPc < 0 || iDps < 0) throw new InvalidDataException("the header must name the columns Postcode and DPS");
			var list = new List<Group>();
			var byKey = new Dictionary<string, Group>();
			for (int n = 1; n < rows.Count; n++)
			{
				List<string> f = rows[n];
				Func<int, string> at = i => i >= 0 && i < f.Count ? f[i].Trim() : "";
				if (f.All(x => x.Trim().Length == 0)) continue;
				string pc = Regex.Replace(at(iPc).ToUpperInvariant(), @"\s+", "");
				if (pc.Length < 5) throw new InvalidDataException("line " + (n + 1) + ": bad postcode '" + at(iPc) + "'");
				pc = pc.Substring(0, pc.Length - 3) + " " + pc.Substring(pc.Length - 3);
				string key = pc + "|" + Norm(at(iStreet)) + "|" + Norm(at(iLoc)) + "|" + Norm(at(iTown));
				if (!byKey.TryGetValue(key, out Group g))
				{
					g = new Group { Postcode = pc, Street = at(iStreet), Locality = at(iLoc), PostTown = at(iTown), County = at(iCounty) };
					byKey.Add(key, g); list.Add(g);
				}
				g.Rows.Add(new Row { Organisation = at(iOrg), Premises = at(iPrem), Dps = at(iDps) });
			}
			return list;
		}

		static List<List<string>> ReadCsv(string text)
		{
			var rows = new List<List<string>>();
			var row = new List<string>();
			var field = new StringBuilder();
			bool quoted = false, any = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (quoted)
				{
					if (c != '"') field.Append(c);
					else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
					else quoted = false;
				}
				else if (c == '"') { quoted = true; any = true; }
				else if (c == ',') { row.Add(field.ToString()); field.Clear(); any = true; }
				else if (c == '\n' || c == '\r')
				{
					if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
					if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
					row = new List<string>(); field.Clear(); any = false;
				}
				else if (c != '\uFEFF') { field.Append(c); any = true; }
			}
			if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
			return rows;
		}
	}
}
