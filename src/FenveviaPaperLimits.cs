/*
 * Defines the accepted page-size windows for standard paper sizes. They decide whether a PDF page
 * rectangle counts as a given size and produce that size's exact rectangle for iTextSharp or
 * HiQPdf. Each portrait class passes its nominal millimetre size and tolerances to the base
 * constructor, which stores everything in PDF points; each landscape class runs its portrait
 * constructor and then swaps width and height values.
 */
using iTextSharp.text;
using HiQPdf;

namespace Raldator.LibUtils {
    class FenveviaPaperLimits {
        /// <summary>
        /// Nominal size in PDF points.
        /// </summary>
        protected float     ExactWidth    = 0.0f;
        protected float     ExactHeight   = 0.0f;

        /// <summary>
        /// Inclusive bounds in points, built as the nominal size plus a signed millimetre
        /// tolerance.
        /// </summary>
        protected float     MinWidth  = 0.0f;
        protected float     MaxWidth  = 0.0f;
        protected float     MinHeight = 0.0f;
        protected float     MaxHeight = 0.0f;

        // -------------------------------------------------------------------------
        protected FenveviaPaperLimits(float _exactW, float _exactH,
                                 float _minW, float _maxW, 
                                 float _minH, float _maxH) {
            ExactWidth = _exactW * FenveviaPaperInfo.PT_PER_MM;          // mm to pdf units (1/72)
            ExactHeight = _exactH * FenveviaPaperInfo.PT_PER_MM;

            // The minimum offsets are negative, so adding them lowers the bound; for example, A4
            // width 210 mm with -2/+2 accepts 208 to 212 mm, expressed in points.
            MinWidth = ExactWidth + (_minW * FenveviaPaperInfo.PT_PER_MM);
            MaxWidth = ExactWidth + (_maxW * FenveviaPaperInfo.PT_PER_MM);
            MinHeight = ExactHeight + (_minH * FenveviaPaperInfo.PT_PER_MM);
            MaxHeight = ExactHeight + (_maxH * FenveviaPaperInfo.PT_PER_MM);
        }

        /// <summary>
        /// Swaps the nominal sizes and both tolerance windows, so the portrait width window becomes
        /// the height window; calling it twice restores portrait.
        /// </summary>
        protected void ToLandscape() {
            float   save = ExactWidth;
            ExactWidth = ExactHeight;
            ExactHeight = save;

            save = MinWidth;
            MinWidth = MinHeight;
            MinHeight = save;

            save = MaxWidth;
            MaxWidth = MaxHeight;
            MaxHeight = save;
        }

        // -------------------------------------------------------------------------
        public bool Matches(Rectangle _rc) {
            // Both bounds are inclusive, and width and height are tested separately, so a page in
            // landscape orientation matches only the landscape variant.
            return (_rc.Width >= MinWidth &&  _rc.Width <= MaxWidth &&
                    _rc.Height >= MinHeight &&  _rc.Height <= MaxHeight);
        }

        /// <summary>
        /// Rectangle at the origin with the nominal size, without tolerances.
        /// </summary>
        public Rectangle    GetExactRect() {
            return new Rectangle(0.0f, 0.0f, ExactWidth, ExactHeight);
        }

        /// <summary>
        /// The same nominal size, in points, as a HiQPdf page size.
        /// </summary>
        public PdfPageSize  GetHiQPdfRect() {
            return new PdfPageSize(ExactWidth, ExactHeight);
        }
    }

    // -------------------------------------------------------
    class FenveviaPaperLimits_A4Portrait : FenveviaPaperLimits {
        public FenveviaPaperLimits_A4Portrait() : base(210.0f, 297.0f, -2.0f,  2.0f,  -2.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_A4Landscape : FenveviaPaperLimits_A4Portrait {
        /// <summary>
        /// The implicit base call builds the portrait limits first, then ToLandscape swaps them.
        /// </summary>
        public FenveviaPaperLimits_A4Landscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------
    class FenveviaPaperLimits_A5Portrait : FenveviaPaperLimits {
        public FenveviaPaperLimits_A5Portrait() : base(148.0f, 210.0f, -2.0f,  2.0f,  -2.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_A5Landscape : FenveviaPaperLimits_A5Portrait {
        public FenveviaPaperLimits_A5Landscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------
    class FenveviaPaperLimits_A3Portrait : FenveviaPaperLimits {
        public FenveviaPaperLimits_A3Portrait() : base(297.0f, 420.0f, -2.0f,  2.0f,  -2.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_A3Landscape : FenveviaPaperLimits_A3Portrait {
        public FenveviaPaperLimits_A3Landscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------
    class FenveviaPaperLimits_SRA5Portrait : FenveviaPaperLimits {
        /// <summary>
        /// The tolerance is wider below nominal than above: width 160 mm accepts 154 to 162 mm, and
        /// height 225 mm accepts 216 to 227 mm.
        /// </summary>
        public FenveviaPaperLimits_SRA5Portrait() : base(160.0f, 225.0f, -6.0f,  2.0f,  -9.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_SRA5Landscape : FenveviaPaperLimits_SRA5Portrait {
        public FenveviaPaperLimits_SRA5Landscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------
    class FenveviaPaperLimits_SRA4Portrait : FenveviaPaperLimits {
        /// <summary>
        /// Width 225 mm accepts 216 to 227 mm; height 320 mm accepts 312 to 323 mm.
        /// </summary>
        public FenveviaPaperLimits_SRA4Portrait() : base(225.0f, 320.0f, -9.0f,  2.0f,  -8.0f,  3.0f) {
        }
    }

    class FenveviaPaperLimits_SRA4Landscape : FenveviaPaperLimits_SRA4Portrait {
        public FenveviaPaperLimits_SRA4Landscape() {
            ToLandscape();
        }
    }
// -------------------------------------------------------
    class FenveviaPaperLimits_SRA3Portrait : FenveviaPaperLimits {
        public FenveviaPaperLimits_SRA3Portrait() : base(320.0f, 450.0f, -2.0f,  2.0f,  -2.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_SRA3Landscape : FenveviaPaperLimits_SRA3Portrait {
        public FenveviaPaperLimits_SRA3Landscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------

    class FenveviaPaperLimits_LetterPortrait : FenveviaPaperLimits {
        /// <summary>
        /// Nominal 215 by 279 mm with a tolerance of 2 mm either way on both sides.
        /// </summary>
        public FenveviaPaperLimits_LetterPortrait() : base(215.0f, 279.0f, -2.0f,  2.0f,  -2.0f,  2.0f) {
        }
    }

    class FenveviaPaperLimits_LetterLandscape : FenveviaPaperLimits_LetterPortrait {
        public FenveviaPaperLimits_LetterLandscape() {
            ToLandscape();
        }
    }

    // -------------------------------------------------------
}
