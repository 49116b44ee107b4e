// Small replacement for iTextSharp 5.5's members used by Raldator.LibUtils, written from the callers,
// handing on to PDFsharp/PdfPig/ZXing.Net. This file: BaseFont (a TrueType file drawn and measured through
// PDFsharp's XFont) and the font resolver PDFsharp needs on net48, serving those files.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace iTextSharp.text.pdf {
	public class BaseFont {
		public const string CP1252 = "Cp1252", IDENTITY_H = "Identity-H";
		// Windows font files the code names, and the Debian files that stand in for them where Windows' are absent.
		static readonly Dictionary<string, string> standIns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
			{ "arial.ttf", "LiberationSans-Regular.ttf" }, { "arialbd.ttf", "LiberationSans-Bold.ttf" } };
		static readonly Dictionary<string, BaseFont> loaded = new Dictionary<string, BaseFont>();
		readonly string family;
		readonly bool unicode;
		readonly Dictionary<float, XFont> xfonts = new Dictionary<float, XFont>();

		BaseFont(string path, bool unicode) { this.unicode = unicode; family = Resolver.Register(path); }

		/// <summary>Loads the TTF file <paramref name="name"/> (a backslash counts as a path separator; a Windows core font missing
		/// here is taken from its Liberation stand-in), or a font registered with FontFactory under that name.</summary>
		public static BaseFont CreateFont(string name, string encoding, bool embedded) {
			string path = Find(name) ?? throw new IOException(name + " not found as file or resource.");
			bool uni = encoding != null && encoding.StartsWith("Identity", StringComparison.OrdinalIgnoreCase);
			lock (loaded) {
				string key = path + "|" + uni;
				if (!loaded.TryGetValue(key, out BaseFont bf)) loaded[key] = bf = new BaseFont(path, uni);
				return bf;
			}
		}

		static string Find(string name) {
			if (string.IsNullOrEmpty(name)) return null;
			if (File.Exists(name)) return Path.GetFullPath(name);
			string p = name.Replace('\\', '/');
			if (File.Exists(p)) return Path.GetFullPath(p);
			string file = Path.GetFileName(p);
			if (standIns.TryGetValue(file, out string si)) file = si;
			foreach (string d in FontFactory.Dirs) { string c = Path.Combine(d, file); if (File.Exists(c)) return c; }
			return FontFactory.PathOf(name);
		}

		internal XFont X(float size) {
			lock (xfonts) {
				if (!xfonts.TryGetValue(size, out XFont f))
					xfonts[size] = f = new XFont(family, size, XFontStyleEx.Regular, new XPdfFontOptions(unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi));
				return f;
			}
		}

		static XGraphics measure;
		/// <summary>Advance width of the text in points at the given size.</summary>
		internal float GetWidthPoint(string text, float fontSize) {
			if (string.IsNullOrEmpty(text)) return 0;
			lock (loaded) {
				if (measure == null) measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
				return (float)measure.MeasureString(text, X(fontSize)).Width;
			}
		}
	}

	/// <summary>PDFsharp's font resolver: serves the files loaded by BaseFont under their own family names, and any other
	/// family by the FontFactory name lookup, falling back on Liberation Sans / DejaVu Sans.</summary>
	sealed class Resolver : IFontResolver {
		static readonly Dictionary<string, string> faces = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
		static readonly object sync = new object();
		static bool installed;
		IFontResolver next;

		internal static string Register(string path) {
			lock (sync) {
				if (!installed) {
					installed = true;
					// a resolver set before this one (by other code using PDFsharp) keeps answering for the families it is asked about
					var r = new Resolver { next = GlobalFontSettings.FontResolver };
					try { GlobalFontSettings.FontResolver = r; }
					catch (InvalidOperationException) { GlobalFontSettings.ResetFontManagement(); GlobalFontSettings.FontResolver = r; }	// PDFsharp refuses a change once fonts were used
				}
				string fam = "itx-" + Path.GetFileNameWithoutExtension(path) + "-" + ((uint)path.GetHashCode()).ToString("x");
				faces[fam] = path;
				return fam;
			}
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) {
			lock (sync) if (faces.ContainsKey(familyName)) return new FontResolverInfo(familyName);
			FontResolverInfo other = next?.ResolveTypeface(familyName, bold, italic);
			if (other != null) return other;
			string style = FontFactory.Style(bold, italic);
			string path = FontFactory.PathOf(familyName + style) ?? FontFactory.PathOf(familyName) ?? FontFactory.PathOf("Liberation Sans" + style)
				?? FontFactory.PathOf("DejaVu Sans" + style) ?? FontFactory.PathOf("DejaVu Sans");
			return path == null ? null : new FontResolverInfo(Register(path));
		}

		public byte[] GetFont(string faceName) {
			lock (sync) {
				if (!data.TryGetValue(faceName, out byte[] b) && faces.TryGetValue(faceName, out string p)) data[faceName] = b = File.ReadAllBytes(p);
				return b ?? next?.GetFont(faceName);
			}
		}
	}
}
