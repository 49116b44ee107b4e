// Small replacement for iTextSharp 5.5's members used by Raldator.LibUtils, written from the callers,
// handing on to PDFsharp/PdfPig/ZXing.Net. This file: reading (PdfReader), writing new pages (PdfWriter),
// copying pages (PdfCopy, PdfSmartCopy), stamping over/under existing pages (PdfStamper), imported pages as
// forms, and the drawing surface (PdfContentByte) -> PDFsharp's PdfDocument, XPdfForm and XGraphics.
// iText's coordinates are points from the bottom-left corner; XGraphics' from the top-left: P() converts.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PS = PdfSharp.Pdf;

namespace iTextSharp.text.pdf {
	public abstract class PdfObject { internal abstract void Set(PS.PdfDictionary d, string key); }

	public class PdfName {
		public static readonly PdfName ROTATE = new PdfName("Rotate");
		internal readonly string Name;
		PdfName(string name) { Name = name; }
	}

	public class PdfNumber : PdfObject {
		readonly int v;
		public PdfNumber(int value) { v = value; }
		internal override void Set(PS.PdfDictionary d, string key) => d.Elements.SetInteger(key, Pages.Norm(v));	// the one key put is /Rotate
	}

	/// <summary>A page dictionary of a PdfReader; what is put in it also goes with the page when it is copied.</summary>
	public class PdfDictionary {
		readonly PdfReader reader; readonly int page;
		internal PdfDictionary(PdfReader reader, int page) { this.reader = reader; this.page = page; }
		public virtual void Put(PdfName key, PdfObject value) => reader.Edit(page, "/" + key.Name, value);
	}

	static class Pages {
		internal static int Norm(int r) => ((r % 360) + 360) % 360;
		/// <summary>The page's /Rotate, 0, 90, 180 or 270.</summary>
		internal static int Rotation(PS.PdfPage p) => Norm(p.Elements.GetInteger("/Rotate"));
		internal static string FixPath(string f) => f == null || File.Exists(f) || !File.Exists(f.Replace('\\', '/')) ? f : f.Replace('\\', '/');
		/// <summary>Adds (index &lt; 0 or past the end) or inserts a blank page that shows as <paramref name="r"/> once turned by <paramref name="rot"/>.</summary>
		internal static PS.PdfPage New(PS.PdfDocument d, int index, Rectangle r, int rot) {
			var p = index < 0 || index >= d.PageCount ? d.AddPage() : d.InsertPage(index);
			rot = Norm(rot);
			p.MediaBox = rot % 180 == 90 ? new PS.PdfRectangle(new XPoint(r.Bottom, r.Left), new XPoint(r.Top, r.Right)) : new PS.PdfRectangle(new XPoint(r.Left, r.Bottom), new XPoint(r.Right, r.Top));
			if (rot != 0) p.Elements.SetInteger("/Rotate", rot);
			return p;
		}
	}

	/// <summary>An existing PDF, read whole into memory (the file is not held open).</summary>
	public class PdfReader {
		internal readonly byte[] Bytes;
		internal readonly PS.PdfDocument Doc;			// opened for modification: sizes, metadata, stamping
		PS.PdfDocument imp;							// opened for import: pages copied by PdfCopy
		XPdfForm form;								// pages drawn as forms
		readonly List<Tuple<int, string, PdfObject>> edits = new List<Tuple<int, string, PdfObject>>();

		public PdfReader(string filename) : this(File.ReadAllBytes(Pages.FixPath(filename))) { }
		internal PdfReader(byte[] bytes) {
			Bytes = bytes;
			Doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), PS.IO.PdfDocumentOpenMode.Modify);
		}
		internal PS.PdfDocument Imp => imp ?? (imp = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Bytes), PS.IO.PdfDocumentOpenMode.Import));
		internal XPdfForm Form => form ?? (form = XPdfForm.FromStream(new MemoryStream(Bytes)));

		public virtual int NumberOfPages => Doc.PageCount;
		PS.PdfPage Page(int n) {
			if (n < 1 || n > Doc.PageCount) throw new ArgumentOutOfRangeException(nameof(n), "Page " + n + " of " + Doc.PageCount);
			return Doc.Pages[n - 1];
		}
		internal int Rotation(int n) => Pages.Rotation(Page(n));

		/// <summary>The MediaBox, not turned by /Rotate.</summary>
		public virtual Rectangle GetPageSize(int index) {
			var m = Page(index).MediaBox;
			return new Rectangle((float)Math.Min(m.X1, m.X2), (float)Math.Min(m.Y1, m.Y2), (float)Math.Max(m.X1, m.X2), (float)Math.Max(m.Y1, m.Y2));
		}

		/// <summary>The MediaBox as the page shows: width and height swapped for /Rotate 90 or 270; Rotation carries /Rotate.</summary>
		public virtual Rectangle GetPageSizeWithRotation(int index) {
			Rectangle r = GetPageSize(index);
			int rot = Rotation(index);
			return rot % 180 == 90 ? new Rectangle(r.Bottom, r.Left, r.Top, r.Right, rot) : new Rectangle(r.Left, r.Bottom, r.Right, r.Top, rot);
		}

		public virtual PdfDictionary GetPageN(int pageNum) { Page(pageNum); return new PdfDictionary(this, pageNum); }
		internal void Edit(int page, string key, PdfObject value) { edits.Add(Tuple.Create(page, key, value)); value.Set(Page(page), key); }
		internal void ApplyEdits(int page, PS.PdfPage to) { foreach (var e in edits) if (e.Item1 == page) e.Item3.Set(to, e.Item2); }

		/// <summary>The document information dictionary as text (a fresh copy each time).</summary>
		public virtual Dictionary<string, string> Info {
			get {
				var d = new Dictionary<string, string>();
				var el = Doc.Info.Elements;
				foreach (string k in el.Keys) {
					PS.PdfItem o = el[k];
					if (o is PS.Advanced.PdfReference r) o = r.Value;
					d[k.TrimStart('/')] = o is PS.PdfString s ? s.Value : o is PS.PdfName n ? n.Value.TrimStart('/') : o?.ToString();
				}
				return d;
			}
		}

		public virtual void Close() { imp = null; form = null; }
	}

	/// <summary>Writes the pages of a Document: a page is begun by the first content drawn after NewPage.</summary>
	public class PdfWriter {
		internal readonly Document Document;
		readonly Stream os;
		internal readonly PS.PdfDocument Out = new PS.PdfDocument();
		readonly PdfContentByte direct;
		PS.PdfPage page;
		XGraphics gfx;
		bool used, closed;

		protected PdfWriter(Document document, Stream os) {
			Document = document; this.os = os; document.Writer = this;
			direct = new PdfContentByte(() => { MarkUsed(); return gfx ?? (gfx = XGraphics.FromPdfPage(page)); });
		}
		public static PdfWriter GetInstance(Document document, Stream os) => new PdfWriter(document, os);
		public virtual PdfContentByte DirectContent => direct;
		public virtual PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) => new PdfImportedPage(reader, pageNumber);

		internal void MarkUsed() {
			if (closed) throw new InvalidOperationException("The document has been closed.");
			if (page == null) page = Pages.New(Out, -1, Document.PageSize, Document.PageSize.Rotation);
			used = true;
		}
		internal bool EndPage() {
			if (page == null || !used) return false;
			gfx?.Dispose(); gfx = null; page = null; used = false;
			return true;
		}
		public virtual void Close() {
			if (closed) return;
			EndPage();
			closed = true;
			if (page != null) { Out.Pages.Remove(page); page = null; }
			if (Out.PageCount == 0) { os.Dispose(); throw new IOException("The document has no pages."); }
			Out.Save(os, true);
		}
	}

	/// <summary>Copies whole pages of PdfReaders into a new PDF.</summary>
	public class PdfCopy : PdfWriter {
		public PdfCopy(Document document, Stream os) : base(document, os) { }
		public virtual void AddPage(PdfImportedPage iPage) {
			var p = Out.AddPage(iPage.Reader.Imp.Pages[iPage.PageNumber - 1]);
			iPage.Reader.ApplyEdits(iPage.PageNumber, p);
		}
		/// <summary>A blank page that shows as <paramref name="rect"/> (a size as given by GetPageSizeWithRotation) turned by <paramref name="rotation"/>.</summary>
		public virtual void AddPage(Rectangle rect, int rotation) => Pages.New(Out, -1, rect, rotation);
	}

	/// <summary>PDFsharp shares the resources of pages copied from one reader, so this is PdfCopy.</summary>
	public class PdfSmartCopy : PdfCopy {
		public PdfSmartCopy(Document document, Stream os) : base(document, os) { }
	}

	/// <summary>Draws over and under the pages of a PdfReader, inserts pages, sets metadata, and writes the result on Close.</summary>
	public class PdfStamper {
		readonly PdfReader reader;
		readonly Stream os;
		readonly Dictionary<PS.PdfPage, PdfContentByte> over = new Dictionary<PS.PdfPage, PdfContentByte>(), under = new Dictionary<PS.PdfPage, PdfContentByte>();
		readonly Dictionary<PS.PdfPage, Tuple<XGraphics, XGraphicsPdfPageOptions>> open = new Dictionary<PS.PdfPage, Tuple<XGraphics, XGraphicsPdfPageOptions>>();
		bool closed;

		public PdfStamper(PdfReader reader, Stream os) { this.reader = reader; this.os = os; }
		/// <summary>Keys to set in the document information (a null value removes the key); the other keys stay.</summary>
		public virtual IDictionary<string, string> MoreInfo { get; set; }
		public virtual PdfContentByte GetOverContent(int pageNum) => Layer(pageNum, over, XGraphicsPdfPageOptions.Append);
		public virtual PdfContentByte GetUnderContent(int pageNum) => Layer(pageNum, under, XGraphicsPdfPageOptions.Prepend);
		public virtual PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) => new PdfImportedPage(reader, pageNumber);
		/// <summary>Inserts a blank page before <paramref name="pageNumber"/> (appends past the end), shown as <paramref name="mediabox"/> with its Rotation.</summary>
		public virtual void InsertPage(int pageNumber, Rectangle mediabox) => Pages.New(reader.Doc, pageNumber - 1, mediabox, mediabox.Rotation);

		// PDFsharp allows one XGraphics per page at a time: switching between the over and the under layer of a page
		// ends the other's XGraphics (its drawing stays); the layer takes a new one (appended, or prepended) when it draws again.
		PdfContentByte Layer(int n, Dictionary<PS.PdfPage, PdfContentByte> layers, XGraphicsPdfPageOptions where) {
			if (n < 1 || n > reader.Doc.PageCount) return null;
			var p = reader.Doc.Pages[n - 1];
			if (!layers.TryGetValue(p, out PdfContentByte cb))
				layers[p] = cb = new PdfContentByte(() => {
					if (!open.TryGetValue(p, out var cur) || cur.Item2 != where) {
						cur?.Item1.Dispose();
						open[p] = cur = Tuple.Create(Turned(p, where), where);
					}
					return cur.Item1;
				}, () => Shown(p));
			return cb;
		}

		// As iText, stamps are drawn in the page as shown: on a page turned by /Rotate, the XGraphics (made with /Rotate
		// set aside, so that it maps the plain MediaBox) gets a transform from the shown page to the MediaBox.
		static XGraphics Turned(PS.PdfPage p, XGraphicsPdfPageOptions where) {
			int rot = Pages.Rotation(p);
			if (rot == 0) return XGraphics.FromPdfPage(p, where);
			p.Elements.Remove("/Rotate");
			XGraphics g;
			try { g = XGraphics.FromPdfPage(p, where); } finally { p.Elements.SetInteger("/Rotate", rot); }
			var m = p.MediaBox;
			double w = Math.Abs(m.X2 - m.X1), h = Math.Abs(m.Y2 - m.Y1);
			g.MultiplyTransform(rot == 90 ? new XMatrix(0, -1, 1, 0, 0, h) : rot == 180 ? new XMatrix(-1, 0, 0, -1, w, h) : new XMatrix(0, 1, -1, 0, w, 0));
			return g;
		}
		static double Shown(PS.PdfPage p) {
			var m = p.MediaBox;
			return Pages.Rotation(p) % 180 == 90 ? Math.Abs(m.X2 - m.X1) : Math.Abs(m.Y2 - m.Y1);
		}

		public virtual void Close() {
			if (closed) return;
			closed = true;
			foreach (var g in open.Values) g.Item1.Dispose();
			if (MoreInfo != null) {
				var el = reader.Doc.Info.Elements;
				foreach (var kv in MoreInfo)
					if (kv.Value == null) el.Remove("/" + kv.Key); else el.SetString("/" + kv.Key, kv.Value);
			}
			reader.Doc.Save(os, true);
		}
	}

	/// <summary>A drawing surface: a page's direct content, a stamper layer, or a template.</summary>
	public class PdfContentByte {
		readonly Func<XGraphics> gfx;
		readonly Func<double> height;		// of the page as drawn on, in points
		XGraphicsPath path;
		XPoint? last;
		XColor fill = XColors.Black, stroke = XColors.Black;
		BaseFont font;
		float size;
		double tx, ty;

		internal PdfContentByte(Func<XGraphics> gfx, Func<double> height = null) { this.gfx = gfx; this.height = height; }
		XGraphics G => gfx?.Invoke() ?? throw new NotSupportedException("Only AddImage can draw into a template.");
		double H => height?.Invoke() ?? G.PageSize.Height;
		XPoint P(double x, double y) => new XPoint(x, H - y);
		XGraphicsPath Path => path ?? (path = new XGraphicsPath());

		public virtual void SetColorFill(BaseColor value) { fill = (value ?? BaseColor.BLACK).X; }
		public virtual void SetColorStroke(BaseColor value) { stroke = (value ?? BaseColor.BLACK).X; }
		public virtual void MoveTo(float x, float y) { Path.StartFigure(); last = P(x, y); }
		public virtual void LineTo(float x, float y) { var p = P(x, y); Path.AddLine(last ?? p, p); last = p; }
		public virtual void Rectangle(float x, float y, float w, float h) { Path.StartFigure(); Path.AddRectangle(new XRect(P(x, y), P(x + w, y + h))); Path.CloseFigure(); last = null; }
		public virtual void RoundRectangle(float x, float y, float w, float h, float r) {
			var rc = new XRect(P(x, y), P(x + w, y + h));
			r = Math.Min(Math.Abs(r), (float)Math.Min(rc.Width, rc.Height) / 2);
			Path.StartFigure(); Path.AddRoundedRectangle(rc.X, rc.Y, rc.Width, rc.Height, 2 * r, 2 * r); Path.CloseFigure(); last = null;
		}
		public virtual void Stroke() { if (path != null) G.DrawPath(new XPen(stroke, 1), path); path = null; last = null; }
		public virtual void Fill() { if (path != null) G.DrawPath(new XSolidBrush(fill), path); path = null; last = null; }

		public virtual void BeginText() { tx = ty = 0; }
		public virtual void EndText() { }
		public virtual void SetFontAndSize(BaseFont bf, float size) { font = bf ?? throw new ArgumentNullException(nameof(bf)); this.size = size; }
		public virtual void SetTextMatrix(float x, float y) { tx = x; ty = y; }
		/// <summary>Draws the text on the baseline at the text position in the fill colour, and moves the position past it.</summary>
		public virtual void ShowText(string text) {
			if (font == null) throw new InvalidOperationException("Font and size must be set before writing any text");
			if (string.IsNullOrEmpty(text)) return;
			XFont f = font.X(size);
			G.DrawString(text, f, new XSolidBrush(fill), P(tx, ty), XStringFormats.BaseLineLeft);
			tx += font.GetWidthPoint(text, size);
		}

		public virtual PdfTemplate CreateTemplate(float width, float height) => new PdfTemplate(width, height);
		public virtual void AddImage(Image image) => image.Draw(G, H, image.AbsX, image.AbsY);
		public virtual void AddTemplate(PdfTemplate template, float x, float y) => AddTemplate(template, 1, 0, 0, 1, x, y);
		/// <summary>Draws the template with the PDF matrix [a b c d e f] (template space, origin bottom-left, to page space).</summary>
		public virtual void AddTemplate(PdfTemplate template, float a, float b, float c, float d, float e, float f) {
			if (template is PdfImportedPage ip) {
				XPdfForm form = ip.Reader.Form;
				form.PageNumber = ip.PageNumber;
				form.Page.Elements.Remove("/Rotate");	// as iText: the page's content as it stands in its MediaBox
				double w = ip.Width, h = ip.Height;
				var st = G.Save();
				G.MultiplyTransform(new XMatrix(a, -b, -c, d, c * h + e, H - d * h - f));
				G.DrawImage(form, 0, 0, w, h);
				G.Restore(st);
			}
			else {
				if (a != 1 || b != 0 || c != 0 || d != 1) throw new NotSupportedException("A template made by CreateTemplate can only be moved.");
				foreach (Image i in template.Images) i.Draw(G, H, e + i.AbsX, f + i.AbsY);
			}
		}
	}

	/// <summary>A template made by CreateTemplate: holds the images added to it.</summary>
	public class PdfTemplate : PdfContentByte {
		internal readonly List<Image> Images = new List<Image>();
		internal PdfTemplate(float width, float height) : base(null) { Width = width; Height = height; }
		public virtual float Width { get; }
		public virtual float Height { get; }
		public override void AddImage(Image image) => Images.Add(image);
	}

	/// <summary>A page of a PdfReader, drawn as a form (its MediaBox, not turned by /Rotate) or copied whole by PdfCopy.</summary>
	public class PdfImportedPage : PdfTemplate {
		internal readonly PdfReader Reader;
		internal readonly int PageNumber;
		internal PdfImportedPage(PdfReader reader, int pageNumber) : base(reader.GetPageSize(pageNumber).Width, reader.GetPageSize(pageNumber).Height) { Reader = reader; PageNumber = pageNumber; }
		public virtual int Rotation => Reader.Rotation(PageNumber);
	}
}
