/*
 * Attribute placed on enum fields that records a printer model's cutter, the line lengths of fonts
 * A and B, an init sequence and how many lines to feed before a cut, read back by reflection from
 * the enum member.
 */
using System;

namespace Galviren
{
    /// <summary>
    /// Properties of a printer model, on the members of a printer type enum (read with GlobalSarah.GetAtt).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CashPrinterTypeAttribute : Attribute
    {
        /// <summary>
        /// Models described by this constructor get an empty init sequence and no feed lines before
        /// a cut.
        /// </summary>
        public CashPrinterTypeAttribute(bool cutter, int fontALineLength, int fontBLineLength)
            : this(cutter, fontALineLength, fontBLineLength, "", 0)
        {
        }

        public CashPrinterTypeAttribute(bool cutter, int fontALineLength, int fontBLineLength, string initSequence, int feedLinesBeforeCut)
        {
            Cutter = cutter;
            FontALineLength = fontALineLength;
            FontBLineLength = fontBLineLength;
            InitSequence = initSequence;
            FeedLinesBeforeCut = feedLinesBeforeCut;
        }

        public bool Cutter { get; }
        /// <summary>
        /// The line lengths are settable, unlike the other properties, which are fixed by the
        /// constructor.
        /// </summary>
        public int FontALineLength { get; set; }
        public int FontBLineLength { get; set; }
        public string InitSequence { get; }
        public int FeedLinesBeforeCut { get; }
    }
}
