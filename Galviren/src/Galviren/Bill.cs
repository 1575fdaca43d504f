/*
 * Models a document to print and turns it into text lines for a device. The instance ToStringList
 * emits the banner, document name, items, total, payments, footer and barcode in that order, and
 * hands the items to the static overload, which switches on each item's type. Every text line
 * passes through AddText, AddPair or AddSeparator, which take their width from
 * settings.GetLineLength for the line's font and break long text with Wrap. When the settings are
 * a DefaultBillFormatSettings with DisableFormating set, a raw flag skips wrapping and padding.
 * Amounts are written with the invariant culture, so the decimal point is always '.'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galviren
{
    /// <summary>
    /// One line of a bill; ItemType decides which fields the formatter reads: Item uses Code, Name,
    /// Quantity, UnitPrice, UnitText, Price and DiscountItem, while other types use Name, NameRight
    /// and NameCenter.
    /// </summary>
    public class BillItem
    {
        public ItemType ItemType { get; set; }
        public string Name { get; set; }
        public string NameRight { get; set; }
        public bool NameCenter { get; set; }
        public FontAttribute FontAtt { get; set; }
        public string Code { get; set; }
        public FontAttribute CodeFontAtt { get; set; }
        public decimal? Price { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Quantity { get; set; }
        public string UnitText { get; set; }
        public VatRate Dph { get; set; }
        public ItemDiscount DiscountItem { get; set; }
        public FontAttribute DiscountItemFontAtt { get; set; }
        public string TextUnderItem { get; set; }
        public FontAttribute TextUnderItemFontAtt { get; set; }
        public BarCode BarCode { get; set; }
        public bool SeparateItemFromNextItem { get; set; }
        public string SeparatorChar { get; set; }
        public bool ItemIsCoupon { get; set; }
        public bool ItemIsDiscount { get; set; }
        public bool ItemIsSurcharge { get; set; }
        public string CouponNo { get; set; }
        public bool ReturnableContainer { get; set; }
        public string CanceledLink { get; set; }
        public string DocumentLink { get; set; }
        public VATExcludeType VATExcludeReason { get; set; }
        public string VATLink { get; set; }
        public CustomerIDType VATLinkType { get; set; }
    }

    /// <summary>
    /// A document to print: fiscal or non-fiscal bill, or a slip.
    /// </summary>
    public class Bill
    {
        /// <summary>
        /// How a device wants a bill laid out in text lines.
        /// </summary>
        public interface IBillFormatSettings
        {
            TotalDesc TotalInfo { get; set; }
            int GetLineLength(FontAttribute fa);
            bool SendDiscount { get; }
            bool SendDiscountAsText { get; }
            string DiscountItemText { get; }
            bool DiscountShowPercentage { get; }
            bool PrintCode { get; }
            bool PrintCodeAlone { get; }
            string AdditionalNonFiscalBanner { get; }
            string AdditionalNonFiscalFooter { get; }
        }

        /// <summary>
        /// Plain layout on NormalLineLength characters; DisableFormating gives the texts without padding.
        /// </summary>
        public class DefaultBillFormatSettings : IBillFormatSettings
        {
            /// <summary>
            /// TotalInfo is what the instance ToStringList reads for its total line; a null value
            /// prints no total.
            /// </summary>
            public DefaultBillFormatSettings(TotalDesc totalInfo)
            {
                TotalInfo = totalInfo;
            }

            public bool DisableFormating { get; set; }
            public int NormalLineLength { get; set; } = 40;
            public TotalDesc TotalInfo { get; set; }
            public int GetLineLength(FontAttribute fa) => FontAttribute.GetLineLength(fa, NormalLineLength, NormalLineLength, false);
            /// <summary>
            /// Together these make each non-zero item discount print as its own text line, such as
            /// "Discount 10.00%" with the cash amount shown as negative.
            /// </summary>
            public bool SendDiscount => true;
            public bool SendDiscountAsText => true;
            public string DiscountItemText => "Discount";
            public bool DiscountShowPercentage => true;
            public bool PrintCode => false;
            public bool PrintCodeAlone => false;
            public string AdditionalNonFiscalBanner => null;
            public string AdditionalNonFiscalFooter => null;
        }

        public string Guid { get; set; }
        public string DocumentName { get; set; }
        public BillType BillType { get; set; }
        public bool NonFiscal { get; set; }
        public bool IsCopy { get; set; }
        public bool AutoOpenDrawer { get; set; }
        public BillCutMode BillCutMode { get; set; }
        public int? CountOfCopies { get; set; }
        public bool ExistPriceOnBill { get; set; }
        public List<BillItem> BillItems { get; set; } = new List<BillItem>();
        public List<TextItem> BannerLines { get; set; } = new List<TextItem>();
        public List<TextItem> FooterLines { get; set; } = new List<TextItem>();
        public BarCode BarCode { get; set; }
        public TotalDesc TotalInfo { get; set; }
        public FontAttribute EndDiscountFontAtt { get; set; }
        public List<BillPayment> Payments { get; set; } = new List<BillPayment>();
        public BillPayment RoundingTotal { get; set; }
        public CustomerData CustomerData { get; set; }
        public EKasaData EKasaData { get; set; }
        public string OriginalXml { get; set; }
        public int NewBillNo { get; set; }
        public DateTime NewBillSaleDate { get; set; }
        public AnswerCollection ReturnedAnswerCollection { get; set; }

        /// <summary>
        /// The whole bill as text lines: banner, name, items, total, payments, footer, barcode.
        /// </summary>
        public List<TextItem> ToStringList(IBillFormatSettings settings)
        {
            // Raw output is possible only with DefaultBillFormatSettings; any other implementation
            // of the settings is always formatted.
            var raw = (settings as DefaultBillFormatSettings)?.DisableFormating == true;
            var lines = new List<TextItem>();
            // A null banner or footer from the settings adds no line, because AddText returns on
            // null text.
            if (NonFiscal)
                AddText(lines, settings.AdditionalNonFiscalBanner, null, settings, raw, true, false);
            foreach (var line in BannerLines ?? new List<TextItem>())
                AddText(lines, line.Text, line.TextFontAtt, settings, raw, true, false);
            AddText(lines, DocumentName, null, settings, raw, true, false);

            lines.AddRange(ToStringList(BillItems, settings));

            var total = settings.TotalInfo;
            // The total comes from settings.TotalInfo, not from this bill's TotalInfo property; a
            // null Total sums the item prices with null as 0, so items of 2.50 and 1.00 give
            // "3.50" followed by the currency.
            if (total != null && total.PrintTotal)
                AddPair(lines, total.Text, Amount(total.Total ?? BillItems.Sum(i => i.Price ?? 0)) + " " + total.Currency, total.FontAtt, settings, raw);
            // A payment without text is labelled with the enum member name, such as "Cash"; its
            // amount carries no currency.
            foreach (var payment in Payments ?? new List<BillPayment>())
                AddPair(lines, string.IsNullOrEmpty(payment.Text) ? payment.MediumOfPayment.ToString() : payment.Text, Amount(payment.PaymentValue), null, settings, raw);

            foreach (var line in FooterLines ?? new List<TextItem>())
                AddText(lines, line.Text, line.TextFontAtt, settings, raw, true, false);
            if (NonFiscal)
                AddText(lines, settings.AdditionalNonFiscalFooter, null, settings, raw, true, false);
            // The bill barcode is added as a line with BarCode and no text, after the footer.
            if (BarCode != null)
                lines.Add(new TextItem { BarCode = BarCode });
            return lines;
        }

        /// <summary>
        /// The items as text lines.
        /// </summary>
        public static List<TextItem> ToStringList(List<BillItem> items, IBillFormatSettings settings)
        {
            var raw = (settings as DefaultBillFormatSettings)?.DisableFormating == true;
            var lines = new List<TextItem>();
            foreach (var item in items ?? new List<BillItem>())
            {
                switch (item.ItemType)
                {
                    // Separators and delimiters both draw a full-width separator line.
                    case ItemType.Separator:
                    case ItemType.Delimiter:
                        AddSeparator(lines, item, settings, raw);
                        break;
                    case ItemType.Item:
                        // With PrintCodeAlone the code gets its own line above the name; otherwise
                        // the next line prefixes it to the name.
                        if (settings.PrintCode && !string.IsNullOrEmpty(item.Code) && settings.PrintCodeAlone)
                            AddText(lines, item.Code, item.CodeFontAtt ?? item.FontAtt, settings, raw, false, false);
                        var name = settings.PrintCode && !string.IsNullOrEmpty(item.Code) && !settings.PrintCodeAlone ? item.Code + " " + item.Name : item.Name;
                        // A quantity other than 1 with a known unit price gives two lines; for
                        // example, quantity 2.5, UnitText "kg", UnitPrice 1.2 and Price 3 give the
                        // name, then "  2.5 kg x 1.20" with "3.00" on the right.
                        if (item.Quantity != null && item.Quantity != 1 && item.UnitPrice != null)
                        {
                            AddText(lines, name, item.FontAtt, settings, raw, false, false);
                            AddPair(lines, string.Format("  {0} {1} x {2}", Amount(item.Quantity.Value, "0.###"), item.UnitText, Amount(item.UnitPrice.Value)), Amount(item.Price ?? 0), item.FontAtt, settings, raw);
                        }
                        else
                        {
                            AddPair(lines, name, Amount(item.Price ?? 0), item.FontAtt, settings, raw);
                        }
                        var discount = item.DiscountItem;
                        // A null or zero cash discount prints nothing; the amount is printed as
                        // minus its absolute value whatever sign it is stored with, so 0.50 or
                        // -0.50 both give "-0.50".
                        if (settings.SendDiscount && settings.SendDiscountAsText && discount?.discountCash != null && discount.discountCash != 0)
                            AddPair(lines, settings.DiscountItemText + (settings.DiscountShowPercentage && discount.discount != null ? " " + Amount(discount.discount.Value) + "%" : ""),
                                Amount(-Math.Abs(discount.discountCash.Value)), item.DiscountItemFontAtt ?? item.FontAtt, settings, raw);
                        break;
                    // NormalText and FinishPayment items land here: plain text, centered when
                    // NameCenter is set, or a pair when NameRight is present.
                    default:
                        if (string.IsNullOrEmpty(item.NameRight))
                            AddText(lines, item.Name, item.FontAtt, settings, raw, item.NameCenter, false);
                        else
                            AddPair(lines, item.Name, item.NameRight, item.FontAtt, settings, raw);
                        break;
                }
                // This runs after every item type, separators included; a null TextUnderItem adds
                // nothing.
                AddText(lines, item.TextUnderItem, item.TextUnderItemFontAtt ?? item.FontAtt, settings, raw, false, false);
                if (item.BarCode != null)
                    lines.Add(new TextItem { BarCode = item.BarCode });
                // Separator types are excluded so they do not draw a second separator after
                // themselves.
                if (item.SeparateItemFromNextItem && item.ItemType != ItemType.Separator && item.ItemType != ItemType.Delimiter)
                    AddSeparator(lines, item, settings, raw);
            }
            return lines;
        }

        /// <summary>
        /// The default format always gives two decimals and no grouping, so 1234.5 becomes
        /// "1234.50"; the quantity format "0.###" drops trailing zeros, so 2.50 becomes "2.5".
        /// </summary>
        private static string Amount(decimal value, string format = "0.00") => value.ToString(format, CultureInfo.InvariantCulture);

        private static void AddSeparator(List<TextItem> lines, BillItem item, IBillFormatSettings settings, bool raw)
        {
            var fill = string.IsNullOrEmpty(item.SeparatorChar) ? "-" : item.SeparatorChar;
            var width = settings.GetLineLength(item.FontAtt);
            // The fill is repeated width / fill.Length times, at least once, so a multi-character
            // fill can give a line shorter than the width, as "abc" on 40 gives 39 characters.
            var line = string.Concat(Enumerable.Repeat(fill, Math.Max(1, width / fill.Length)));
            // The name is centered over the line when it plus a space on each side fits strictly
            // inside the width.
            if (!string.IsNullOrEmpty(item.Name) && item.Name.Length + 2 < width)
            {
                // For width 40 and name "TOTAL", start is (40 - 5 - 2) / 2 = 16, giving 16 fill
                // characters, " TOTAL " and the rest of the line from index 23, 40 characters in
                // all.
                var start = (width - item.Name.Length - 2) / 2;
                line = line.Substring(0, start) + " " + item.Name + " " + line.Substring(start + item.Name.Length + 2);
            }
            lines.Add(new TextItem { Text = line, TextFontAtt = item.FontAtt });
        }

        /// <summary>
        /// Text on the left, value on the right of one line (the text is wrapped above when both don't fit).
        /// </summary>
        private static void AddPair(List<TextItem> lines, string text, string value, FontAttribute fa, IBillFormatSettings settings, bool raw)
        {
            // Raw output writes text, one space and the value on a single line with no padding.
            var width = settings.GetLineLength(fa);
            text ??= "";
            if (raw)
            {
                lines.Add(new TextItem { Text = text + " " + value, TextFontAtt = fa });
                return;
            }
            var wrapped = Wrap(text, width);
            var last = wrapped[wrapped.Count - 1];
            // When the value and one space do not fit after the last wrapped line, an empty line
            // is appended so the value sits alone at the right.
            if (last.Length + 1 + value.Length > width)
                wrapped.Add("");
            for (int i = 0; i < wrapped.Count - 1; i++)
                lines.Add(new TextItem { Text = wrapped[i], TextFontAtt = fa });
            last = wrapped[wrapped.Count - 1];
            // The value is right-aligned so the line ends at the width; for width 40, "Bread" and
            // "3.00" give "Bread" plus 35 characters of padded value, while a value longer than
            // the width is kept whole and overflows.
            lines.Add(new TextItem { Text = last + value.PadLeft(Math.Max(value.Length, width - last.Length)), TextFontAtt = fa });
        }

        /// <summary>
        /// Null text adds nothing, but an empty string adds one empty line, because Wrap returns a
        /// single empty string for it.
        /// </summary>
        private static void AddText(List<TextItem> lines, string text, FontAttribute fa, IBillFormatSettings settings, bool raw, bool center, bool right)
        {
            if (text == null)
                return;
            var width = settings.GetLineLength(fa);
            // Each line break starts a new line, and every part is wrapped on its own.
            foreach (var part in text.Replace("\r\n", "\n").Split('\n'))
            {
                foreach (var line in raw ? new List<string> { part } : Wrap(part, width))
                {
                    // Centering pads to (width + length) / 2, so "HELLO" on width 40 gets 17
                    // leading spaces; raw text is never aligned.
                    var aligned = raw ? line : right ? line.PadLeft(width) : center ? line.PadLeft((width + line.Length) / 2) : line;
                    lines.Add(new TextItem { Text = aligned, TextFontAtt = fa });
                }
            }
        }

        /// <summary>
        /// Splits text into lines of at most width characters, breaking at the last space at or
        /// before index width and cutting hard at width when there is none; for width 10, "Fresh
        /// bread roll" gives "Fresh" and "bread roll". At least one string is always returned, and
        /// the width is never less than 1.
        /// </summary>
        private static List<string> Wrap(string text, int width)
        {
            var result = new List<string>();
            width = Math.Max(1, width);
            text = text.TrimEnd();
            while (text.Length > width)
            {
                var cut = text.LastIndexOf(' ', width);
                if (cut <= 0)
                    cut = width;
                result.Add(text.Substring(0, cut).TrimEnd());
                text = text.Substring(cut).TrimStart();
            }
            result.Add(text);
            return result;
        }
    }
}
