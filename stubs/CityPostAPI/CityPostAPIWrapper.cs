// Plain stand-in for the CityPost billing and sign-in service DLL that Raldator.LibUtils loads at run time by path from the
// setting CityPostDLLPath (LoadExternalDLL.LoadDLL: Assembly.LoadFile, type CityPostAPI.CityPostAPIWrapper, static factory
// ReturnCityPostAPIWrapper), written from its callers: FenveviaUserInfo.cs (Authenticate), FenveviaWebLetterInfo.cs
// (printRequest, printRequestMultiple, printSuccess, printSuccessMultiple) and OrganisationInfo.cs (getPrices, getPricesMultiple).
// The library does not reference it; it is built as a separate DLL.
//
// It answers as for an unpaid account: Authenticate refuses, printRequest/printRequestMultiple answer "false",
// printSuccessMultiple answers "false", printSuccess throws (charge refused) and getPrices/getPricesMultiple answer "[]"
// (prices unavailable). It knows no account: Authenticate always refuses. Only a test's own call changes the rest (state is
// per process, shared by every wrapper instance):
//   CityPostAPIWrapper.SetPaidForTests(true)  -> printRequest* answer "true"; getPrices* answer [{"NoVAT":x,"WVAT":y}];
//                                                printSuccess* record the charge (printSuccess returns
//                                                {"Success":"true","Route":"CP1","Provider":"CityPost"}, printSuccessMultiple "true").
//   CityPostAPIWrapper.GetChargesForTests()   -> the charges recorded, "method|productCode|letterId|addresses".
//   CityPostAPIWrapper.ResetForTests()        -> unpaid, no charges.
// Prices: product code "<sheets>_<B|C|PC>_<n>"; per address NoVAT = 0.60 + 0.10 per sheet after the first, +0.20 for colour (C),
// 0.45 for a postcard (PC); times the number of addresses (one for getPrices; for the *Multiple methods the non-empty items of
// the base64 text, split at CR LF if it has any, else at LF: one address per CSV row, or per CR LF-separated address); WVAT = NoVAT * 1.2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CityPostAPI
{
	public class CityPostAPIWrapper
	{
		static volatile bool Paid;
		static readonly List<string> charges = new List<string>();

		public static CityPostAPIWrapper ReturnCityPostAPIWrapper() { return new CityPostAPIWrapper(); }

		public static void SetPaidForTests(bool isPaid) { Paid = isPaid; }
		public static string[] GetChargesForTests() { lock (charges) return charges.ToArray(); }
		public static void ResetForTests() { Paid = false; lock (charges) charges.Clear(); }

		public bool Authenticate(string user, string password) { return false; }

		public string printRequest(string productCode, string country) { return Paid ? "true" : "false"; }

		public string printRequestMultiple(string productCode, string base64Addresses) { return Paid ? "true" : "false"; }

		public Dictionary<string, string> printSuccess(string productCode, string base64Address, string letterId)
		{
			if (!Paid) throw new InvalidOperationException("CityPost: the account is not paid; charge refused");
			Record("printSuccess", productCode, letterId, 1);
			return new Dictionary<string, string> { { "Success", "true" }, { "Route", "CP1" }, { "Provider", "CityPost" } };
		}

		public string printSuccessMultiple(string productCode, string base64Csv, string letterId)
		{
			if (!Paid) return "false";
			Record("printSuccessMultiple", productCode, letterId, Count(base64Csv));
			return "true";
		}

		public string getPrices(string productCode, string base64Address) { return Paid ? Price(productCode, 1) : "[]"; }

		public string getPricesMultiple(string productCode, string base64Addresses) { return Paid ? Price(productCode, Count(base64Addresses)) : "[]"; }

		static void Record(string method, string productCode, string letterId, int addresses)
		{
			lock (charges) charges.Add(method + "|" + productCode + "|" + letterId + "|" + addresses);
		}

		static int Count(string base64)
		{
			try
			{
				string text = Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? ""));
				string[] items = text.Contains("\r\n") ? text.Split(new[] { "\r\n" }, StringSplitOptions.None) : text.Split('\n');
				return Math.Max(1, items.Count(l => l.Trim().Length > 0));
			}
			catch (FormatException) { return 1; }
		}

		static string Price(string productCode, int addresses)
		{
			string[] p = (productCode ?? "").Split('_');
			int sheets = p.Length > 0 && int.TryParse(p[0], out int s) && s > 0 ? s : 1;
			string kind = p.Length > 1 ? p[1].ToUpperInvariant() : "B";
			decimal each = kind == "PC" ? 0.45m : 0.60m + 0.10m * (sheets - 1) + (kind == "C" ? 0.20m : 0m);
			decimal noVat = each * addresses, wVat = Math.Round(noVat * 1.2m, 2);
			return string.Format(CultureInfo.InvariantCulture, "[{{\"NoVAT\":{0:0.00},\"WVAT\":{1:0.00}}}]", noVat, wVat);
		}
	}
}
