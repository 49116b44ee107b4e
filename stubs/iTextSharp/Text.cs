// Small replacement for iTextSharp 5.5's members used by Raldator.LibUtils, written from the callers,
// handing on to PDFsharp/PdfPig/ZXing.Net. This file: namespace iTextSharp.text (colours, rectangles,
// the Document that drives a PdfWriter/PdfCopy, fonts by name, vector images of barcodes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using iTextSharp.text.pdf;

namespace iTextSharp.text {
	public interface IElement { }

	public class BaseColor {
		public static readonly BaseColor BLACK = new BaseColor(0, 0, 0), WHITE = new BaseColor(255, 255, 255), GRAY = new BaseColor(128, 128, 128);
		internal readonly int R, G, B;
		public BaseColor(int red, int green, int blue) { R = red; G = green; B = blue; }
		internal XColor X => XColor.FromArgb(R, G, B);
	}

	/// <summary>Rectangle in points, origin bottom-left; not normalised (Width/Height may be negative, as callers expect).</summary>
	public class Rectangle {
		protected float llx, lly, urx, ury;
		protected int rotation;
		public Rectangle(float llx, float lly, float urx, float ury) { this.llx = llx; this.lly = lly; this.urx = urx; this.ury = ury; }
		public Rectangle(float urx, float ury) : this(0, 0, urx, ury) { }
		public Rectangle(Rectangle rect) : this(rect.llx, rect.lly, rect.urx, rect.ury) { rotation = rect.rotation; }
		internal Rectangle(float llx, float lly, float urx, float ury, int rotation) : this(llx, lly, urx, ury) { this.rotation = rotation; }
		public virtual float Left { get => llx; set => llx = value; }
		public virtual float Bottom { get => lly; set => lly = value; }
		public virtual float Right { get => urx; set => urx = value; }
		public virtual float Top { get => ury; set => ury = value; }
		public virtual float Width => urx - llx;
		public virtual float Height => ury - lly;
		public virtual int Rotation => rotation;
	}

	/// <summary>Its text is not drawn: the callers add a blank paragraph, which only begins a page.</summary>
	public class Paragraph : IElement {
		public Paragraph(string str) { }
	}

	/// <summary>A document whose pages a PdfWriter (new pages) or a PdfCopy (copied pages) writes.</summary>
	public class Document {
		internal Rectangle PageSize;
		internal PdfWriter Writer;
		bool open;
		public Document() : this(new Rectangle(595, 842)) { }
		public Document(Rectangle pageSize) { PageSize = new Rectangle(pageSize); }
		public virtual void Open() { open = true; }
		public virtual bool IsOpen() => open;
		/// <summary>Ends the current page if anything was drawn on it; an empty page is kept for the next content.</summary>
		public virtual bool NewPage() => Writer != null && Writer.EndPage();
		public virtual bool Add(IElement element) {
			if (!open) throw new InvalidOperationException("The document is not open.");
			Writer?.MarkUsed();
			return true;
		}
		public virtual void Close() {
			if (!open) return;
			open = false;
			Writer?.Close();
		}
	}

	public class Font {
		public const int NORMAL = 0, BOLD = 1, ITALIC = 2;
		internal Font(BaseFont bf) { BaseFont = bf; }
		/// <summary>Null when the name was not registered (as with iText).</summary>
		public virtual BaseFont BaseFont { get; }
	}

	/// <summary>Fonts by name: the TTF files of Debian's font folders (and %windir%\Fonts where there is one), registered by their
	/// family, full and PostScript names; the Windows core names Arial, Times New Roman and Courier New stand for the metric-compatible Liberation fonts.</summary>
	public sealed class FontFactory {
		internal static readonly string[] Dirs = { "/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/liberation2", "/usr/share/fonts/truetype/dejavu" };
		static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		static readonly string[][] aliases = { new[] { "liberation sans", "arial" }, new[] { "liberation serif", "times new roman" }, new[] { "liberation mono", "courier new" } };

		public static bool IsRegistered(string fontname) { lock (names) return fontname != null && names.ContainsKey(fontname.Trim()); }

		public static int RegisterDirectories() {
			var dirs = new List<string>(Dirs);
			string windir = Environment.GetEnvironmentVariable("windir");
			if (!string.IsNullOrEmpty(windir)) dirs.Add(Path.Combine(windir, "Fonts"));
			int n = 0;
			foreach (string d in dirs) {
				if (!Directory.Exists(d)) continue;
				foreach (string f in Directory.GetFiles(d))
					if (f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
						if (Register(f)) n++;
			}
			return n;
		}

		static bool Register(string path) {
			List<string> ns;
			try { ns = TtfNames(File.ReadAllBytes(path)); } catch { return false; }
			if (ns.Count == 0) return false;
			lock (names) {
				foreach (string name in ns) {
					if (!names.ContainsKey(name)) names[name] = path;
					foreach (var a in aliases)
						if (name.StartsWith(a[0], StringComparison.OrdinalIgnoreCase)) {
							string alias = a[1] + name.Substring(a[0].Length);
							if (!names.ContainsKey(alias)) names[alias] = path;
						}
				}
			}
			return true;
		}

		internal static string PathOf(string name) {
			if (name == null) return null;
			lock (names) {
				if (names.Count == 0) RegisterDirectories();
				return names.TryGetValue(name.Trim(), out string p) ? p : null;
			}
		}

		/// <summary>The suffix of a face's full name for the style ("Liberation Sans" + " bold").</summary>
		internal static string Style(bool bold, bool italic) => bold && italic ? " bold italic" : bold ? " bold" : italic ? " italic" : "";

		/// <summary>The font of that name and style (size and colour are not kept: the callers take only its BaseFont).</summary>
		public static Font GetFont(string fontname, string encoding, bool embedded, float size, int style, BaseColor color) {
			string path = fontname == null ? null : PathOf(fontname.Trim() + Style((style & Font.BOLD) != 0, (style & Font.ITALIC) != 0)) ?? PathOf(fontname);
			BaseFont bf = null;
			if (path != null) try { bf = BaseFont.CreateFont(path, encoding, embedded); } catch (IOException) { }
			return new Font(bf);
		}

		/// <summary>Family (only of a regular face), full and PostScript names from a TrueType/OpenType 'name' table.</summary>
		static List<string> TtfNames(byte[] b) {
			var res = new List<string>();
			int U16(int o) => (b[o] << 8) | b[o + 1];
			int U32(int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
			int nt = U16(4), tbl = -1;
			for (int i = 0; i < nt; i++)
				if (Encoding.ASCII.GetString(b, 12 + 16 * i, 4) == "name") tbl = U32(12 + 16 * i + 8);
			if (tbl < 0) return res;
			int count = U16(tbl + 2), strs = tbl + U16(tbl + 4);
			var found = new Dictionary<int, string>();
			for (int i = 0; i < count; i++) {
				int r = tbl + 6 + 12 * i, plat = U16(r), lang = U16(r + 4), id = U16(r + 6), len = U16(r + 8), off = strs + U16(r + 10);
				if (id != 1 && id != 2 && id != 4 && id != 6) continue;
				string s = plat == 3 ? Encoding.BigEndianUnicode.GetString(b, off, len) : plat == 1 ? Encoding.ASCII.GetString(b, off, len) : null;
				if (s == null || (plat == 3 && lang != 0x409 && found.ContainsKey(id))) continue;
				if (!found.ContainsKey(id) || plat == 3) found[id] = s.Trim();
			}
			if (found.TryGetValue(4, out string full)) res.Add(full);
			if (found.TryGetValue(6, out string ps)) res.Add(ps);
			if (found.TryGetValue(1, out string fam) && (!found.TryGetValue(2, out string sub) || sub == "Regular" || sub == "Book" || sub == "Normal" || sub == "Roman")) res.Add(fam);
			return res;
		}
	}

	/// <summary>A vector image (bars or modules of a barcode, with its human-readable text), drawn by PdfContentByte.AddImage.</summary>
	public class Image : Rectangle {
		internal readonly List<float[]> Bars = new List<float[]>();	// x, y, w, h in the image's own units, origin bottom-left
		internal BaseColor BarColor = BaseColor.BLACK, TextColor = BaseColor.BLACK;
		internal string Text;
		internal BaseFont TextFont;
		internal float TextX, TextY, TextSize;
		float scaledW, scaledH;
		internal float AbsX, AbsY;
		internal Image(float width, float height) : base(width, height) { scaledW = width; scaledH = height; }
		public virtual float ScaledWidth => scaledW;
		public virtual float ScaledHeight => scaledH;
		public virtual void ScaleAbsoluteHeight(float newHeight) { scaledH = newHeight; }
		public virtual void ScaleAbsoluteWidth(float newWidth) { scaledW = newWidth; }
		public virtual void ScalePercent(float percent) { scaledW = Width * percent / 100f; scaledH = Height * percent / 100f; }
		public virtual void SetAbsolutePosition(float absoluteX, float absoluteY) { AbsX = absoluteX; AbsY = absoluteY; }

		/// <summary>Adds a bar for each run of modules on (<paramref name="on"/> of 0..n-1), each <paramref name="unit"/> wide, at height y.</summary>
		internal void AddRuns(int n, Func<int, bool> on, float unit, float y, float h) {
			for (int i = 0; i < n; i++) {
				if (!on(i)) continue;
				int j = i; while (j < n && on(j)) j++;
				Bars.Add(new[] { i * unit, y, (j - i) * unit, h });
				i = j;
			}
		}

		/// <summary>Draws the image with its lower-left corner at (x, y), iText coordinates on a page of height pageH.</summary>
		internal void Draw(XGraphics g, double pageH, double x, double y) {
			double sx = Width == 0 ? 1 : scaledW / Width, sy = Height == 0 ? 1 : scaledH / Height;
			var st = g.Save();
			g.MultiplyTransform(new XMatrix(sx, 0, 0, -sy, x, pageH - y));
			var brush = new XSolidBrush(BarColor.X);
			foreach (var r in Bars) g.DrawRectangle(brush, r[0], r[1], r[2], r[3]);
			g.Restore(st);
			if (!string.IsNullOrEmpty(Text) && TextFont != null) {
				st = g.Save();
				g.MultiplyTransform(new XMatrix(sx, 0, 0, sy, x, pageH - y));
				g.DrawString(Text, TextFont.X(TextSize), new XSolidBrush(TextColor.X), TextX, -TextY, XStringFormats.BaseLineCenter);
				g.Restore(st);
			}
		}
	}
}
