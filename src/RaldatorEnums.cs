namespace Raldator.LibUtils
{
    ///<summary>
    /// Specifies the orientation to be used for printing.
    ///</summary>
    public enum FenveviaPaperOrientation
    {
        Portrait = 0,
        Landscape = 1
    }

    ///<summary>
    /// Paper size.
    ///</summary>
    public enum FenveviaPaperSize
    {
        /// <summary>
        /// The numeric values are explicit and non-contiguous, so stored numbers depend on them.
        /// </summary>
        A4 = 0,
        A5 = 2,
        SR_A5 = 4,
        SR_A4 = 6
    }

    public enum FenveviaMultiPrintType
    {
        None = 0,
        TwoUp = 1,
        FourUp = 2,
        Unused = 3
    }

    public enum EmailSenderType
    {
        Standard = 0,
        Sms = 1,
        NhsSecure = 2,
        Spare = 3
    }

    public enum EmailFlags
    {
        /// <summary>
        /// Single-bit values that combine with bitwise OR, e.g. 0x1 | 0x2 = 3.
        /// </summary>
        SendViaIIS = 0x1,
        TrendSecure = 0x2,
    }
}
