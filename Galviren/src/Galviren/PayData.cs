/*
 * Holds the data types of card payments and terminal reports. A PayData carries the request (mode,
 * amounts, ids) and the terminal's answer (odpoved, error fields, card fields) in one object. Its
 * ToString gives a one-line summary.
 */
using System;
using System.Diagnostics;

namespace Galviren
{
    public enum PayMode
    {
        Payment,
        Refund,
        Cancel,
        Reservation,
        EnquiryViaService,
    }

    /// <summary>
    /// Result of a card transaction; Succ is the terminal's 0 (approved).
    /// </summary>
    public enum PayResult
    {
        /// <summary>
        /// The numbers are fixed, so stored or serialized values keep their meaning. Execute treats
        /// anything but Succ as an error.
        /// </summary>
        Succ = 0,
        Failed = 1,
        Error = 2,
    }

    /// <summary>
    /// A card transaction: the request and the terminal's result.
    /// </summary>
    public class PayData
    {
        public PayMode PayMode { get; set; }
        public decimal suma { get; set; }
        public decimal tip { get; set; }
        public string referencia { get; set; }
        public string uid { get; set; }
        public string taskid { get; set; }

        /// <summary>
        /// Succ is 0, so a new PayData reads as Succ until the result is set.
        /// </summary>
        public PayResult odpoved { get; set; }
        /// <summary>
        /// When this is null, ToString prints nothing in its place.
        /// </summary>
        public int? ErrorNo { get; set; }
        public TraceEventType ErrorType { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime dat_vykonane { get; set; }
        public string terminal { get; set; }
        public bool tip_zariadenie { get; set; }
        public string karta_cislo { get; set; }
        public string karta_znacka { get; set; }
        public string autorizacny_kod { get; set; }
        public string text { get; set; }
        public bool? podpis_kontrola { get; set; }

        public override string ToString()
        {
            // Payment 12.50 with uid A1, Succ, no ErrorNo and no message gives "Payment 12.50 A1:
            // Succ  " under a culture with a dot decimal separator. The two trailing spaces come
            // from the empty values.
            return string.Format("{0} {1} {2}: {3} {4} {5}", PayMode, suma, uid, odpoved, ErrorNo, ErrorMessage);
        }
    }

    /// <summary>
    /// Terminal X/Z report.
    /// </summary>
    public class DayReportInfo
    {
        public bool ReportPrinted { get; set; }
        public DateTime PrintDateTime { get; set; }
        public int ReportNo { get; set; }
        public DateTime ClosedDay { get; set; }
    }

    public class InfoDevice
    {
    }

    public class InfoEKasa
    {
    }

    public delegate void ShowProgressEventHandler(object sender, int progress);

    public class PortChangeEventArgs : EventArgs
    {
    }
}
