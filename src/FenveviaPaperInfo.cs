/*
 * Models a sheet as a FenveviaPaperSize plus an orientation, built from an enum pair, a PDF page
 * rectangle, a name such as "A5Landscape", a packed integer or database paper flags. A rectangle
 * is classified by trying the FenveviaPaperLimits classes in a fixed order, and the rectangle
 * itself is kept for GetActualRect. The same limit classes supply the exact page rectangles,
 * including the larger sheets used when two or four pages are placed on one sheet. Static helpers
 * convert between millimetres and PDF points and between top-left and bottom-left origins, and map
 * sizes onto HiQPdf page sizes. Sizes or combinations outside the supported set raise
 * FenveviaUnsupportedPaperException.
 */
using System;
using iTextSharp.text;
using Raldator.LibUtils.Properties;
using iTextSharp.text.pdf;
using System.Diagnostics;
using System.Reflection;

namespace Raldator.LibUtils
{
    /// <summary>
    /// FenveviaPaper contains static data and helper methods for handling paper. 
    /// Paper sizes are A4, A5, SR_A4, or SR_A5 and orientation is always 
    /// either Portrait or Landscape.
    /// </summary>
    public class FenveviaPaperInfo
    {
        /// <summary>
        /// A PDF point is 1/72 inch and an inch is 25.4 mm, so 72 / 25.4 ≈ 2.8346; for example 210
        /// mm ≈ 595.3 pt.
        /// </summary>
        public const float PT_PER_MM = 2.8346f;
        public const float GOLDEN_RATIO = 1.4142f;
        #region Members
        /// <summary>
        /// Copy of the rectangle given to the Rectangle constructor, so later changes to the
        /// caller's rectangle don't reach it; null for every other constructor, in which case
        /// GetActualRect falls back to the standard size.
        /// </summary>
        protected iTextSharp.text.Rectangle m_rcActual = null;
        #endregion Members

        #region Constructors
        /// <summary>
        /// Only the size is checked against FenveviaPaperSize; the orientation is stored as passed.
        /// The defaults give A4 Portrait, which GetPaperSizeFromPdfFile uses as its fallback.
        /// </summary>
        public FenveviaPaperInfo(FenveviaPaperSize _size = FenveviaPaperSize.A4, FenveviaPaperOrientation _orientation = FenveviaPaperOrientation.Portrait)
        {
            // Paper must be valid
            if (Enum.IsDefined(typeof(FenveviaPaperSize), _size))
            {
                Size = _size;
                Orientation = _orientation;
            }
            else
            {
                throw new FenveviaUnsupportedPaperException(this);
            }
        } // FenveviaPaper()

        /// <summary>
        /// The first limit class whose Matches succeeds decides the result, so the order matters if
        /// more than one would match. Letter sizes have no branch here and end in the exception
        /// that reports width and height in millimetres.
        /// </summary>
        public FenveviaPaperInfo(Rectangle _rc)
        {
            // Save passed rect
            m_rcActual = new Rectangle(_rc);
            if (new FenveviaPaperLimits_A4Portrait().Matches(_rc))
            {
                Size = FenveviaPaperSize.A4;
                Orientation = FenveviaPaperOrientation.Portrait;
            }
            else if (new FenveviaPaperLimits_A4Landscape().Matches(_rc))
            {
                Size = FenveviaPaperSize.A4;
                Orientation = FenveviaPaperOrientation.Landscape;
            }
            else if (new FenveviaPaperLimits_A5Portrait().Matches(_rc))
            {
                Size = FenveviaPaperSize.A5;
                Orientation = FenveviaPaperOrientation.Portrait;
            }
            else if (new FenveviaPaperLimits_A5Landscape().Matches(_rc))
            {
                Size = FenveviaPaperSize.A5;
                Orientation = FenveviaPaperOrientation.Landscape;
            }
            else if (new FenveviaPaperLimits_SRA5Portrait().Matches(_rc))
            {
                Size = FenveviaPaperSize.SR_A5;
                Orientation = FenveviaPaperOrientation.Portrait;
            }
            else if (new FenveviaPaperLimits_SRA5Landscape().Matches(_rc))
            {
                Size = FenveviaPaperSize.SR_A5;
                Orientation = FenveviaPaperOrientation.Landscape;
            }
            else if (new FenveviaPaperLimits_SRA4Portrait().Matches(_rc))
            {
                Size = FenveviaPaperSize.SR_A4;
                Orientation = FenveviaPaperOrientation.Portrait;
            }
            else if (new FenveviaPaperLimits_SRA4Landscape().Matches(_rc))
            {
                Size = FenveviaPaperSize.SR_A4;
                Orientation = FenveviaPaperOrientation.Landscape;
            }
            else
            {
                throw new FenveviaUnsupportedPaperException(_rc);
            }
        }

        /// <summary>
        /// Parses the ToString forms: orientation is Landscape only when the text ends with
        /// "Landscape", otherwise Portrait; that word is then removed and the rest compared with
        /// each FenveviaPaperSize name. So "A5Landscape" gives A5 Landscape, and "A4" and
        /// "A4Portrait" both give A4 Portrait.
        /// </summary>
        public FenveviaPaperInfo(string _sSize)
        {
            Orientation = _sSize.Ends(FenveviaPaperOrientation.Landscape.ToString())?FenveviaPaperOrientation.Landscape:FenveviaPaperOrientation.Portrait;
            _sSize = _sSize.ReplaceCaseInsensitive(Orientation.ToString(), "");
            foreach (var size in Enum.GetValues(typeof(FenveviaPaperSize)))
            {
                if (_sSize.Is(size.ToString()))
                {
                    Size = (FenveviaPaperSize)size;
                    return;
                }
            }
            // The message holds the text with the orientation word already removed.
            throw new FenveviaUnsupportedPaperException(_sSize);
        } // FenveviaPaper(string _sSize)

        /// <summary>
        /// Unpacks a value such as IntValue: the mask 62 keeps bits 1 to 5 as the size and bit 0
        /// becomes the orientation, so 5 gives size value 4 and orientation value 1. The size part
        /// must be a defined FenveviaPaperSize.
        /// </summary>
        public FenveviaPaperInfo(int _intValue)
        {
            int intSize = _intValue & 62;
            if (Enum.IsDefined(typeof(FenveviaPaperSize), intSize))
            {
                Size = (FenveviaPaperSize)intSize;
                Orientation = (FenveviaPaperOrientation)(_intValue & 1);
            }
            else
            {
                throw new FenveviaUnsupportedPaperException(this);
            }
        } // FenveviaPaper(int _intSize)

        /// <summary>
        /// Orientation is Landscape whenever the Orientation flag is set; the size is taken from
        /// bits 1 to 5 as in the integer constructor, and an undefined size gives a message quoting
        /// the flags.
        /// </summary>
        public FenveviaPaperInfo(DbaseUtils.PaperFlags _paperFlags)
        {
            Orientation = ((_paperFlags & DbaseUtils.PaperFlags.Orientation) == 0) ? FenveviaPaperOrientation.Portrait : FenveviaPaperOrientation.Landscape;
            int intSize = (int)_paperFlags & 62;
            if (Enum.IsDefined(typeof(FenveviaPaperSize), intSize))
            {
                Size = (FenveviaPaperSize)intSize;
            }
            else
            {
                throw new FenveviaUnsupportedPaperException(Resources.Paper_Paper_Size_Mail_Item + " (" + _paperFlags.ToString() + ") " + Resources.Paper_Paper_Size_Mail_Item1);
            }
        } // FenveviaPaper(PAPER_FLAGS _paperFlags)
        #endregion Constructors

        #region Static Functions (Basic Paper)
        /// <summary>
        /// Reads page 1's size with rotation applied. Any error while classifying it, including an
        /// unsupported size, is logged and replaced by A4 Portrait; an error opening the file
        /// happens before the try and reaches the caller. Once opened, the reader is closed in
        /// every case.
        /// </summary>
        public static FenveviaPaperInfo GetPaperSizeFromPdfFile(string _sFullPath)
        {
            FenveviaPaperInfo PI = null;
            PdfReader pdfReader = new PdfReader(_sFullPath);
            try
            {
                try
                {
                    PI = new FenveviaPaperInfo(pdfReader.GetPageSizeWithRotation(1));
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                    // file might be corrupted
                    PI = new FenveviaPaperInfo(FenveviaPaperSize.A4);
                }
            }
            finally
            {
                pdfReader.Close();
            }
            return PI;
        } // GetPaperSizeFromPdfFile()
        #endregion Static Functions (Basic Paper)

        #region Properties
        public FenveviaPaperSize Size { get; set; }
        public FenveviaPaperOrientation Orientation { get; set; }
        /// <summary>
        /// The integer constructor reads this back with bit 0 as orientation and bits 1 to 5 as
        /// size, so the round trip holds when the orientation value is 0 or 1 and the size value
        /// has bit 0 clear; GetMultiPrintCropSize relies on it.
        /// </summary>
        public int IntValue
        {
            get { return (int)Size + (int)Orientation; }
        }
        public bool IsCard
        {
            get { return Size == FenveviaPaperSize.A5 || Size == FenveviaPaperSize.SR_A5; }
        }
        /// <summary>
        /// A5 and SR_A5 weigh half as much per sheet as A4 and SR_A4; any other size throws.
        /// </summary>
        public float WeightPerSheet
        {
            // works out weight per sheet for bulk print
            get
            {
                if (Size == FenveviaPaperSize.A4)
                    return 5;
                else if (Size == FenveviaPaperSize.A5)
                    return 2.5F;
                else if (Size == FenveviaPaperSize.SR_A5)
                    return 2.5F;
                else if (Size == FenveviaPaperSize.SR_A4)
                    return 5;
                else
                    throw new FenveviaUnsupportedPaperException(this);
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Each of the eight size and orientation pairs has its own limit class; any other
        /// combination throws.
        /// </summary>
        public iTextSharp.text.Rectangle GetPageRect()
        {
            if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Portrait)
                return new FenveviaPaperLimits_A4Portrait().GetExactRect();
            else if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Landscape)
                return new FenveviaPaperLimits_A4Landscape().GetExactRect();
            else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Portrait)
                return new FenveviaPaperLimits_A5Portrait().GetExactRect();
            else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Landscape)
                return new FenveviaPaperLimits_A5Landscape().GetExactRect();
            else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Portrait)
                return new FenveviaPaperLimits_SRA5Portrait().GetExactRect();
            else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Landscape)
                return new FenveviaPaperLimits_SRA5Landscape().GetExactRect();
            else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Portrait)
                return new FenveviaPaperLimits_SRA4Portrait().GetExactRect();
            else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Landscape)
                return new FenveviaPaperLimits_SRA4Landscape().GetExactRect();
            else
                throw new FenveviaUnsupportedPaperException(this);
        }

        /// <summary>
        /// A paper built from a rectangle, such as a PDF page, reports that rectangle rather than
        /// the standard size.
        /// </summary>
        public iTextSharp.text.Rectangle GetActualRect()
        {
            return m_rcActual ?? GetPageRect();
        }

        /// <summary>
        /// FourUp lays out a 2 x 2 grid, so an A5-family page needs an A3 or SRA3 sheet in the same
        /// orientation (2 x 148 by 2 x 210 mm gives 296 x 420 mm). TwoUp places two pages side by
        /// side, so the sheet is one size up with orientation swapped, for example A4 Portrait onto
        /// A3 Landscape.
        /// </summary>
        public Rectangle GetMultiPrintPageRect(FenveviaMultiPrintType _upVal)
        {
            if (_upVal == FenveviaMultiPrintType.FourUp)
            {
                // 4-up printing
                if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_A3Portrait().GetExactRect();
                else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_A3Landscape().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_SRA3Portrait().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_SRA3Landscape().GetExactRect();
                else
                    throw new FenveviaUnsupportedPaperException("FourUp printing is not supported for paper size " + ToString());
            }
            else if (_upVal == FenveviaMultiPrintType.TwoUp)
            {
                // 2-up printing
                if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_A3Landscape().GetExactRect();
                else if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_A3Portrait().GetExactRect();
                else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_A4Landscape().GetExactRect();
                else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_A4Portrait().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_SRA4Landscape().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_SRA4Portrait().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Portrait)
                    return new FenveviaPaperLimits_SRA3Landscape().GetExactRect();
                else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Landscape)
                    return new FenveviaPaperLimits_SRA3Portrait().GetExactRect();
            }
            else
            {
                // Any FenveviaMultiPrintType other than FourUp or TwoUp.
                throw new FenveviaUnsupportedPaperException("Invalid FenveviaMultiPrintType value " + _upVal.ToString());
            }
            // Reached only when TwoUp meets a size and orientation pair not listed above.
            throw new FenveviaUnsupportedPaperException(this);
        }

        /// <summary>
        /// Orientation is carried over through IntValue; SR_A4 becomes A4 and SR_A5 becomes A5,
        /// while A4 and A5 stay unchanged.
        /// </summary>
        public FenveviaPaperInfo GetMultiPrintCropSize()
        {
            var PI = new FenveviaPaperInfo(IntValue);
            switch (Size)
            {
                case FenveviaPaperSize.SR_A4: PI.Size = FenveviaPaperSize.A4; break;
                case FenveviaPaperSize.SR_A5: PI.Size = FenveviaPaperSize.A5; break;
                case FenveviaPaperSize.A5: PI.Size = FenveviaPaperSize.A5; break;
                case FenveviaPaperSize.A4: PI.Size = FenveviaPaperSize.A4; break;
                default: throw new FenveviaUnsupportedPaperException(this);
            }
            return PI;
        }

        /// <summary>
        /// Width is halved, and for FourUp height as well; the result goes through the Rectangle
        /// constructor, so it must match a supported size or that constructor throws. For example a
        /// 297 x 210 mm A4 Landscape sheet splits into 148.5 x 210 mm.
        /// </summary>
        public FenveviaPaperInfo GetMultiPrintSeparatedPageRect(FenveviaMultiPrintType _upVal)
        {
            Rectangle rc = GetPageRect();
            return new FenveviaPaperInfo(new iTextSharp.text.Rectangle(rc.Width / 2, rc.Height / (_upVal == FenveviaMultiPrintType.FourUp ? 2 : 1)));
        }   // GetMultiPrintSeparatedPageRect()

        /// <summary>
        /// Same split measured from page 1 of an open PDF; GetPageSize gives the page box without
        /// rotation applied.
        /// </summary>
        public static FenveviaPaperInfo GetMultiPrintSeparatedPageRect(iTextSharp.text.pdf.PdfReader _pdfReader, FenveviaMultiPrintType _upVal)
        {
            Rectangle rc = _pdfReader.GetPageSize(1);
            return new FenveviaPaperInfo(new iTextSharp.text.Rectangle(rc.Width / 2, rc.Height / (_upVal == FenveviaMultiPrintType.FourUp ? 2 : 1)));
        }   // GetMultiPrintSeparatedPageRect()

        /// <summary>
        /// Fixed codes 0 to 7, independent of the enum values: pairs run A4, A5, SR_A5, SR_A4, and
        /// bit 0 is set only for Landscape.
        /// </summary>
        public int GetPaperFlags()
        {
            if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Portrait)
                return 0;
            else if (Size == FenveviaPaperSize.A4 && Orientation == FenveviaPaperOrientation.Landscape)
                return 1;
            else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Portrait)
                return 2;
            else if (Size == FenveviaPaperSize.A5 && Orientation == FenveviaPaperOrientation.Landscape)
                return 3;
            else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Portrait)
                return 4;
            else if (Size == FenveviaPaperSize.SR_A5 && Orientation == FenveviaPaperOrientation.Landscape)
                return 5;
            else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Portrait)
                return 6;
            else if (Size == FenveviaPaperSize.SR_A4 && Orientation == FenveviaPaperOrientation.Landscape)
                return 7;
            else
                throw new FenveviaUnsupportedPaperException(this);
        }

        /// <summary>
        /// For example SR_A5 Landscape gives 5 &amp; ~1 = 4, the same code as SR_A5 Portrait.
        /// </summary>
        public int GetPaperSizeFlags()
        {
            return GetPaperFlags() & ~1;
        }

        public override string ToString()
        {
            return ToString("");
        }

        /// <summary>
        /// "-O" gives the size name alone; otherwise size and orientation run together, as in
        /// "A5Landscape", which the string constructor parses back.
        /// </summary>
        public string ToString(string _sFmt)
        {
            return _sFmt.Is("-O") ? Size.ToString() : Size.ToString() + Orientation.ToString();
        }

        /// <summary>
        /// Equality compares only size and orientation, not the saved actual rectangle. The casts
        /// to object make the null checks compare references instead of calling this operator
        /// again.
        /// </summary>
        public static bool operator == (FenveviaPaperInfo _x, FenveviaPaperInfo _y)
        {
            if (Object.ReferenceEquals(_x, _y))
                return true;
            if (((object)_x == null) || ((object)_y == null))
                return false;
            return (_x.Size == _y.Size && _x.Orientation == _y.Orientation);
        }

        public static bool operator != (FenveviaPaperInfo _x, FenveviaPaperInfo _y)
        {
            return !(_x == _y);
        }

        /// <summary>
        /// Orientation is ignored; a null argument gives false.
        /// </summary>
        public bool IsSameSize(FenveviaPaperInfo _pi)
        {
            return _pi != null && Size == _pi.Size;
        }

        /// <summary>
        /// Both names go through the string constructor, so an unrecognised name throws rather than
        /// giving false.
        /// </summary>
        public static bool IsSameSize(string _sPaper1, string _sPaper2)
        {
            FenveviaPaperInfo PI1 = new FenveviaPaperInfo(_sPaper1);
            FenveviaPaperInfo PI2 = new FenveviaPaperInfo(_sPaper2);

            return PI1.IsSameSize(PI2);
        }

        /// <summary>
        /// Size is ignored; a null argument gives false.
        /// </summary>
        public bool IsSameOrientation(FenveviaPaperInfo _pi)
        {
            return _pi != null && Orientation == _pi.Orientation;
        }

        public static bool IsSameOrientation(string _sPaper1, string _sPaper2)
        {
            FenveviaPaperInfo PI1 = new FenveviaPaperInfo(_sPaper1);
            FenveviaPaperInfo PI2 = new FenveviaPaperInfo(_sPaper2);

            return PI1.IsSameOrientation(PI2);
        }

        /// <summary>
        /// The orientation is returned through the ref parameter; for SR sizes the portrait limit
        /// size is returned for both orientations, since orientation travels separately. Sizes
        /// outside the four throw.
        /// </summary>
        public static HiQPdf.PdfPageSize HiQPageSizeFromPaperInfo(FenveviaPaperInfo _PI, ref HiQPdf.PdfPageOrientation _Orientation)
        {
            _Orientation = _PI.Orientation == FenveviaPaperOrientation.Portrait ? HiQPdf.PdfPageOrientation.Portrait : HiQPdf.PdfPageOrientation.Landscape;

            if (_PI.Size == FenveviaPaperSize.A4) return HiQPdf.PdfPageSize.A4; 
            if (_PI.Size == FenveviaPaperSize.A5) return HiQPdf.PdfPageSize.A5;

            // We don't really know the difference between SR and NO_SR PDFs, as they are both generated by CONPRO.
            // The NO_SR data is limited to PDFs that are supplied by the customer, to be printed as is!
            // Therefore, if the paper size says SR_A5 or SR_A4 SR, just fake the output, prefering SR sizing.
            if (_PI.Size == FenveviaPaperSize.SR_A5) return new FenveviaPaperLimits_SRA5Portrait().GetHiQPdfRect();
            if (_PI.Size == FenveviaPaperSize.SR_A4) return new FenveviaPaperLimits_SRA4Portrait().GetHiQPdfRect();
            throw new FenveviaUnsupportedPaperException(_PI);
        } // HiQPageSizeFromPaperInfo()

        /// <summary>
        /// Turns a millimetre rectangle measured from the top-left, y growing down, into points
        /// from the bottom-left. System.Drawing Bottom is Top plus Height, so it becomes the lower
        /// PDF edge after scaling and subtracting from page height H: Top 10 and Height 20 mm map
        /// to y from H − 85.04 to H − 28.35 pt. The assert needs the page to start at 0, 0.
        /// </summary>
        public static Rectangle TopRefMmToBottomRefPts(System.Drawing.Rectangle _rc, FenveviaPaperInfo _PI)
        {
            iTextSharp.text.Rectangle PageRect = _PI.GetPageRect();
            Debug.Assert(PageRect.Left == 0 && PageRect.Bottom == 0);
            iTextSharp.text.Rectangle rc = new iTextSharp.text.Rectangle(_rc.Left, _rc.Bottom, _rc.Right, _rc.Top);
            rc = Mm2Pt(rc);
            return new iTextSharp.text.Rectangle(rc.Left, PageRect.Height - rc.Bottom, rc.Right, PageRect.Height - rc.Top);
        }

        /// <summary>
        /// Flipping y against the page height makes the new top smaller than the new bottom, so the
        /// iTextSharp Height (top minus bottom) is negative and is negated to give a positive
        /// millimetre height; the int casts drop fractional millimetres.
        /// </summary>
        public static System.Drawing.Rectangle BottomRefPtsToTopRefMm(iTextSharp.text.Rectangle _rc, FenveviaPaperInfo _PI)
        {
            iTextSharp.text.Rectangle PageRect = _PI.GetPageRect();
            Debug.Assert(PageRect.Left == 0 && PageRect.Bottom == 0);
            iTextSharp.text.Rectangle rc = new iTextSharp.text.Rectangle(_rc.Left, PageRect.Height - _rc.Bottom, _rc.Right, PageRect.Height - _rc.Top);
            rc = Pt2Mm(rc);
            return new System.Drawing.Rectangle((int)rc.Left, (int)rc.Top, (int)rc.Width, -(int)rc.Height);
        }

        /// <summary>
        /// Changes the passed rectangle in place; a positive y offset moves it up, since PDF y
        /// grows upwards.
        /// </summary>
        public static void OffsetRect(ref iTextSharp.text.Rectangle _rc, float _xOffset, float _yOffset)
        {
            _rc.Left += _xOffset;
            _rc.Right += _xOffset;
            _rc.Bottom += _yOffset;
            _rc.Top += _yOffset;
        }

        // Conversions
        public static float Pt2Mm(float _f) { return _f / PT_PER_MM; }
        /// <summary>
        /// Each edge is divided by PT_PER_MM, so 595.3 pt becomes about 210 mm.
        /// </summary>
        public static iTextSharp.text.Rectangle Pt2Mm(iTextSharp.text.Rectangle _rc)
        {
            return new iTextSharp.text.Rectangle(_rc.Left / PT_PER_MM, _rc.Bottom / PT_PER_MM, _rc.Right / PT_PER_MM, _rc.Top / PT_PER_MM);
        }

        public static float Mm2Pt(float _f) { return _f * PT_PER_MM; }
        /// <summary>
        /// Each edge is multiplied by PT_PER_MM; Pt2Mm reverses it up to float rounding.
        /// </summary>
        public static iTextSharp.text.Rectangle Mm2Pt(iTextSharp.text.Rectangle _rc)
        {
            return new iTextSharp.text.Rectangle(_rc.Left * PT_PER_MM, _rc.Bottom * PT_PER_MM, _rc.Right * PT_PER_MM, _rc.Top * PT_PER_MM);
        }
        /// <summary>
        /// Letter is recognised only here; the Rectangle constructor throws for such a page.
        /// </summary>
        public static bool IsLetterSize(iTextSharp.text.Rectangle _rc)
        {
            if (new FenveviaPaperLimits_LetterPortrait().Matches(_rc))
                return true;
            if (new FenveviaPaperLimits_LetterLandscape().Matches(_rc))
                return true;
            return false;
        }

        #endregion
    } // FenveviaPaperInfo
} // Raldator.LibUtils
