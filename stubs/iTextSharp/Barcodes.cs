// Small replacement for iTextSharp 5.5's members used by Raldator.LibUtils, written from the callers,
// handing on to PDFsharp/PdfPig/ZXing.Net. This file: Code 128, Code 39 and DataMatrix barcodes, whose bar and
// module patterns come from ZXing.Net and become vector Images (filled rectangles) drawn through XGraphics.
using System;
using System.Collections.Generic;
using iTextSharp.text;
using ZXing;
using ZXing.Common;

namespace iTextSharp.text.pdf {
	/// <summary>A 1-D barcode: bars 0.8 pt per module and 24 pt high, the code in 8 pt text under them.</summary>
	public abstract class Barcode {
		const float X = 0.8f, BarHeight = 24f, Size = 8f;
		public virtual string Code { get; set; } = "";
		internal abstract bool[] Modules();
		internal virtual string HumanText => Code;

		public virtual Image CreateImageWithBarcode(PdfContentByte cb, BaseColor barColor, BaseColor textColor) {
			bool[] m = Modules();
			BaseFont bf = null;
			try { bf = BaseFont.CreateFont("Liberation Sans", BaseFont.CP1252, true); } catch (System.IO.IOException) { }
			float textY = bf == null ? 0 : 0.21f * Size, barY = bf == null ? 0 : textY + Size;
			var img = new Image(m.Length * X, barY + BarHeight) { BarColor = barColor ?? BaseColor.BLACK, TextColor = textColor ?? BaseColor.BLACK };
			img.AddRuns(m.Length, i => m[i], X, barY, BarHeight);
			if (bf != null) { img.Text = HumanText; img.TextFont = bf; img.TextSize = Size; img.TextX = img.Width / 2; img.TextY = textY; }
			return img;
		}
	}

	public class Barcode128 : Barcode {
		internal override bool[] Modules() => new ZXing.OneD.Code128Writer().encode(Code ?? "");
	}

	/// <summary>Code 39 with its start/stop characters shown in the text (*CODE*).</summary>
	public class Barcode39 : Barcode {
		internal override bool[] Modules() => new ZXing.OneD.Code39Writer().encode(Code ?? "");
		internal override string HumanText => "*" + Code + "*";
	}

	/// <summary>DataMatrix (ECC 200), square; Width and Height, when both set, fix the symbol size in modules.</summary>
	public class BarcodeDatamatrix {
		public const int DM_C40 = 2;
		const int DM_NO_ERROR = 0, DM_ERROR_TEXT_TOO_BIG = 1;
		BitMatrix bits;
		public virtual int Width { get; set; }
		public virtual int Height { get; set; }
		public virtual int Options { get; set; }

		/// <summary>Encodes the text; 0 when done, DM_ERROR_TEXT_TOO_BIG when it does not fit (then CreateImage gives null).</summary>
		public virtual int Generate(string text) {
			var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.DATA_MATRIX_SHAPE, ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE } };
			if ((Options & 7) == DM_C40) hints[EncodeHintType.DATA_MATRIX_DEFAULT_ENCODATION] = ZXing.Datamatrix.Encoder.Encodation.C40;
			if (Width > 0 && Height > 0) { hints[EncodeHintType.MIN_SIZE] = new Dimension(Width, Height); hints[EncodeHintType.MAX_SIZE] = new Dimension(Width, Height); }
			try {
				bits = new ZXing.Datamatrix.DataMatrixWriter().encode(text ?? "", BarcodeFormat.DATA_MATRIX, 0, 0, hints);
				return DM_NO_ERROR;
			}
			catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is WriterException) {
				bits = null;
				return DM_ERROR_TEXT_TOO_BIG;
			}
		}

		/// <summary>The symbol as an Image one point per module.</summary>
		public virtual Image CreateImage() {
			if (bits == null) return null;
			var img = new Image(bits.Width, bits.Height);
			for (int y = 0; y < bits.Height; y++) img.AddRuns(bits.Width, x => bits[x, y], 1, bits.Height - 1 - y, 1);
			return img;
		}
	}
}
