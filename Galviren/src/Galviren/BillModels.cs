/*
 * Holds the data types a bill is built from and the types of a device's answer to a job.
 * Bill.ToStringList reads the item, payment, discount and total types to lay out text lines, and
 * it produces TextItem lines. TotalDesc is immutable, and EKasaData.With returns a modified copy
 * instead of changing its instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Galviren
{
    public enum BillCutMode
    {
        Full,
    }

    public enum BillType
    {
        Receipt,
        Invoice,
    }

    public enum ItemType
    {
        Item,
        NormalText,
        Separator,
        Delimiter,
        FinishPayment,
    }

    /// <summary>
    /// When a payment has no text, Bill.ToStringList prints the member name of this enum as the
    /// label.
    /// </summary>
    public enum MediumOfPayment
    {
        NotDefined,
        Cash,
        Card,
        Check,
        BonusCard,
        GiftPackage,
        GiftCard,
        FreeFormat,
        Return,
        Overpaid,
    }

    public enum CustomerIDType
    {
        None,
        DIC,
        ForeigneDIC,
    }

    /// <summary>
    /// Reason of a 0 % VAT item; the device numbers them from 0 (value - 1).
    /// </summary>
    public enum VATExcludeType
    {
        None,
    }

    /// <summary>
    /// A TextItem carrying a BarCode is a barcode line rather than text.
    /// </summary>
    public class BarCode
    {
        public string Code { get; set; }
    }

    /// <summary>
    /// A line of text in a font (a bill formatted by Bill.ToStringList gives these; BarCode set for a barcode line).
    /// </summary>
    public class TextItem
    {
        public string Text { get; set; }
        public FontAttribute TextFontAtt { get; set; }
        public BarCode BarCode { get; set; }
    }

    public class VatRate
    {
        public decimal? Value { get; set; }
    }

    /// <summary>
    /// The formatter prints discountCash as a negative amount and, when set, discount as a
    /// percentage after the discount text.
    /// </summary>
    public class ItemDiscount
    {
        /// <summary>Percent.</summary>
        public decimal? discount { get; set; }
        public decimal? discountCash { get; set; }
        public VatRate dph { get; set; }
    }

    public class BillPayment
    {
        public MediumOfPayment MediumOfPayment { get; set; }
        public decimal PaymentValue { get; set; }
        public string Text { get; set; }
    }

    public class CustomerData
    {
        public string kod { get; set; }
        public CustomerIDType typKod { get; set; }
    }

    /// <summary>
    /// Total line of a bill.
    /// </summary>
    public class TotalDesc
    {
        /// <summary>
        /// All properties are read-only, so a total line is fixed once it is built.
        /// </summary>
        public TotalDesc(bool printTotal, decimal? total, string text, string currency, FontAttribute fontAtt)
        {
            PrintTotal = printTotal;
            Total = total;
            Text = text;
            Currency = currency;
            FontAtt = fontAtt;
        }

        /// <summary>
        /// PrintTotal is false, so a bill using it prints no total line; each access creates a new
        /// instance.
        /// </summary>
        public static TotalDesc Empty => new TotalDesc(false, null, "", "", new FontAttribute());

        public bool PrintTotal { get; }
        public decimal? Total { get; }
        public string Text { get; }
        public string Currency { get; }
        public FontAttribute FontAtt { get; }
    }

    /// <summary>
    /// eKasa data of a document (original receipt for a copy, e-mail; UID and OKP after printing).
    /// </summary>
    public class EKasaData
    {
        /// <summary>
        /// Each access creates a new, unshared instance.
        /// </summary>
        public static EKasaData Empty => new EKasaData();

        public string cisloParagon { get; set; }
        public DateTime? datumParagon { get; set; }
        public string email { get; set; }
        public string UID { get; set; }
        public string OKP { get; set; }
        public string Message { get; set; }
        public int? Error { get; set; }

        /// <summary>
        /// Returns a shallow copy that keeps the receipt number, receipt date and e-mail and
        /// replaces the printing results; this instance is left unchanged.
        /// </summary>
        public EKasaData With(string uid, string okp, string message, int? error)
        {
            var data = (EKasaData)MemberwiseClone();
            data.UID = uid;
            data.OKP = okp;
            data.Message = message;
            data.Error = error;
            return data;
        }
    }

    /// <summary>
    /// A device's answer to a job.
    /// </summary>
    public class Answer
    {
        public Command Command { get; set; }
        public bool IsError { get; set; }
        public string Message { get; set; }
        public TraceEventType EventType { get; set; }
        public TraceEventType EventTypeApp { get; set; }
        public bool DeviceIsReady { get; set; }
        public bool ServerIsOn { get; set; }
        public DateTime Time { get; set; }
        public int BillNo { get; set; }
        public PayData PayData { get; set; }
        public DayReportInfo DayReport { get; set; }
    }

    /// <summary>
    /// A list of answers with no members of its own, kept on a bill as ReturnedAnswerCollection.
    /// </summary>
    public class AnswerCollection : List<Answer>
    {
    }
}
