// Small replacement for iTextSharp 5.5's members used by Raldator.LibUtils, written from the callers,
// handing on to PDFsharp/PdfPig/ZXing.Net. This file: text extraction. PdfPig reads the page's letters with
// their baselines (user space, points from the bottom-left); each becomes a TextChunk handed to the strategy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text;

namespace iTextSharp.text.pdf.parser {
	public interface ITextExtractionStrategy {
		/// <summary>Takes one piece of text of the page, in the order the page draws them.</summary>
		void RenderText(LocationTextExtractionStrategy.TextChunk chunk);
		string GetResultantText();
	}

	public abstract class RenderFilter {
		public abstract bool AllowText(LocationTextExtractionStrategy.TextChunk chunk);
	}

	/// <summary>Keeps the text whose baseline midpoint lies inside the rectangle (edges included).</summary>
	public class RegionTextRenderFilter : RenderFilter {
		readonly float l, b, r, t;
		public RegionTextRenderFilter(Rectangle filterRect) {
			l = Math.Min(filterRect.Left, filterRect.Right); r = Math.Max(filterRect.Left, filterRect.Right);
			b = Math.Min(filterRect.Bottom, filterRect.Top); t = Math.Max(filterRect.Bottom, filterRect.Top);
		}
		public override bool AllowText(LocationTextExtractionStrategy.TextChunk c) {
			float x = (c.X0 + c.X1) / 2, y = (c.Y0 + c.Y1) / 2;
			return x >= l && x <= r && y >= b && y <= t;
		}
	}

	public class FilteredTextRenderListener : ITextExtractionStrategy {
		readonly ITextExtractionStrategy deleg;
		readonly RenderFilter[] filters;
		public FilteredTextRenderListener(ITextExtractionStrategy deleg, params RenderFilter[] filters) { this.deleg = deleg; this.filters = filters; }
		public virtual void RenderText(LocationTextExtractionStrategy.TextChunk chunk) { if (filters.All(f => f.AllowText(chunk))) deleg.RenderText(chunk); }
		public virtual string GetResultantText() => deleg.GetResultantText();
	}

	/// <summary>Orders the text by position: into lines (top to bottom, for horizontal text), each left to right,
	/// asking IsChunkAtWordBoundary where two neighbours on a line need a space between them.</summary>
	public class LocationTextExtractionStrategy : ITextExtractionStrategy {
		readonly List<TextChunk> chunks = new List<TextChunk>();
		public virtual void RenderText(TextChunk chunk) => chunks.Add(chunk);

		public virtual string GetResultantText() {
			var sorted = chunks.OrderBy(c => c.Orientation).ThenBy(c => c.Perpendicular).ThenBy(c => c.ParallelStart).ToList();
			var lines = new List<List<TextChunk>>();
			foreach (var c in sorted)
				if (lines.Count > 0 && c.SameLine(lines[lines.Count - 1][0])) lines[lines.Count - 1].Add(c); else lines.Add(new List<TextChunk> { c });
			var sb = new StringBuilder();
			foreach (var line in lines) {
				if (sb.Length > 0) sb.Append('\n');
				TextChunk prev = null;
				foreach (var c in line.OrderBy(x => x.ParallelStart)) {
					if (prev != null && IsChunkAtWordBoundary(c, prev) && !c.Text.StartsWith(" ") && !prev.Text.EndsWith(" ")) sb.Append(' ');
					sb.Append(c.Text);
					prev = c;
				}
			}
			return sb.ToString();
		}

		/// <summary>True when the gap between the chunks is more than half a space, or they overlap by more than a space.</summary>
		protected virtual bool IsChunkAtWordBoundary(TextChunk chunk, TextChunk previousChunk) {
			if (chunk.CharSpaceWidth < 0.1f) return false;
			float dist = chunk.DistanceFromEndOf(previousChunk);
			return dist < -chunk.CharSpaceWidth || dist > chunk.CharSpaceWidth / 2.0f;
		}

		/// <summary>A piece of text with its baseline from (X0,Y0) to (X1,Y1).</summary>
		public class TextChunk {
			internal readonly string Text;
			internal readonly float X0, Y0, X1, Y1, FontSize;
			internal readonly int Orientation;
			internal readonly float Perpendicular, ParallelStart, ParallelEnd;
			internal TextChunk(string text, float x0, float y0, float x1, float y1, float charSpaceWidth, float fontSize) {
				Text = text; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; CharSpaceWidth = charSpaceWidth; FontSize = fontSize;
				double dx = x1 - x0, dy = y1 - y0, len = Math.Sqrt(dx * dx + dy * dy);
				double ox = len > 0 ? dx / len : 1, oy = len > 0 ? dy / len : 0;
				Orientation = (int)Math.Round(Math.Atan2(oy, ox) * 1000);
				Perpendicular = (float)(x0 * oy - y0 * ox);
				ParallelStart = (float)(ox * x0 + oy * y0);
				ParallelEnd = (float)(ox * x1 + oy * y1);
			}
			/// <summary>Width of a space in this text's font and size.</summary>
			public virtual float CharSpaceWidth { get; }
			/// <summary>Distance along the line from the end of <paramref name="other"/> to the start of this chunk.</summary>
			public virtual float DistanceFromEndOf(TextChunk other) => ParallelStart - other.ParallelEnd;
			internal bool SameLine(TextChunk o) => Orientation == o.Orientation && Math.Abs(Perpendicular - o.Perpendicular) <= Math.Max(1f, 0.3f * Math.Min(FontSize, o.FontSize));
		}
	}

	/// <summary>The text in the order the page draws it: a new line when the baseline changes, a space at a gap.</summary>
	public class SimpleTextExtractionStrategy : ITextExtractionStrategy {
		readonly StringBuilder sb = new StringBuilder();
		LocationTextExtractionStrategy.TextChunk last;
		public virtual void RenderText(LocationTextExtractionStrategy.TextChunk c) {
			if (last != null) {
				if (!c.SameLine(last)) sb.Append('\n');
				else if (c.CharSpaceWidth >= 0.1f && c.DistanceFromEndOf(last) > c.CharSpaceWidth / 2 && !c.Text.StartsWith(" ") && !last.Text.EndsWith(" ")) sb.Append(' ');
			}
			sb.Append(c.Text);
			last = c;
		}
		public virtual string GetResultantText() => sb.ToString();
	}

	public static class PdfTextExtractor {
		/// <summary>Hands each letter of the page (1-based) to the strategy and returns its text.</summary>
		public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy) {
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(reader.Bytes)) {
				var letters = doc.GetPage(pageNumber).Letters;
				// the width of a space: that of a space letter in the same font and size on the page, else a quarter em
				var spaces = new Dictionary<string, float>();
				foreach (var l in letters)
					if (l.Value == " " && l.Width > 0) spaces[l.FontName + "|" + Math.Round(l.PointSize, 1)] = (float)l.Width;
				foreach (var l in letters) {
					if (string.IsNullOrEmpty(l.Value)) continue;
					float size = (float)l.PointSize;
					if (!spaces.TryGetValue(l.FontName + "|" + Math.Round(l.PointSize, 1), out float sw)) sw = 0.25f * size;
					strategy.RenderText(new LocationTextExtractionStrategy.TextChunk(l.Value, (float)l.StartBaseLine.X, (float)l.StartBaseLine.Y,
						(float)l.EndBaseLine.X, (float)l.EndBaseLine.Y, sw, size));
				}
			}
			return strategy.GetResultantText();
		}
	}
}
