using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tools;
using Galviren.Devices.Aegas.Properties;

namespace Galviren.Devices.Aegas
{
    /// <summary>
    /// Low layer: every command is one script line "code;param;param..." (the CommandCode number and the
    /// caller's positional parameters; decimals with '.', control characters as ~XX escapes, text in code
    /// page 1250), sent through ICommServiceDriverAegas.ScriptExecute. The device answers a line
    /// "code/text" per command ("00/..." done, the data of a read after "00/"), card reads with
    /// "name:value" lines before their result line.
    /// </summary>
    public partial class Aegas
    {
        private const string NotConnectedText = "Zariadenie Pegas nie je pripojené.";

        /// <summary>
        /// Extra wait for each printed item (ms).
        /// </summary>
        private const int ReadTimeoutPerItemDefault = 100;

        private int readTimeoutCurrent;

        /// <summary>
        /// Status message of an earlier exchange, added to the next bill's answer.
        /// </summary>
        private Answer infoOdpoved;

        internal int ReadTimeout => Config.ReadTimeout;

        internal int ReadTimeoutForPrint => Config.PrintTimeout;

        internal int ReadTimeoutPerItem => ReadTimeoutPerItemDefault;

        internal int NormalLineLength => PrinterProps.FontALineLength;

        internal int AltLineLength => PrinterProps.FontBLineLength;

        private CashPrinterTypeAttribute PrinterProps => (currentPrinterType ??= new PrinterType(Config.PrinterType, Config.NormalLineLength)).Props;

        private void Connect()
        {
            if (Comm == null || !Comm.Connect())
                throw new CommunicationException(NotConnectedText);
            currentPrinterType = new PrinterType(Config.PrinterType, Config.NormalLineLength);
            SetReadTimeout(ReadTimeout);
        }

        private void Disconnect()
        {
            Comm?.Disconnect();
        }

        private void ShowProgressMethod(int progress)
        {
            ShowProgress?.Invoke(this, progress);
        }

        private void SetReadTimeout(int timeoutRead)
        {
            readTimeoutCurrent = timeoutRead;
        }

        #region Script

        private void LowAddSendPacket(CommandCode code, params object[] parameters)
        {
            buffPackets.Add(LowBuildLine(code, parameters));
        }

        private void LowClearSendPacket()
        {
            buffPackets.Clear();
        }

        /// <summary>
        /// Sends the queued lines as one script; the answer is checked by the caller.
        /// </summary>
        private string LowSendPacketBuffer()
        {
            return LowExecute(string.Join("\r\n", buffPackets));
        }

        private bool LowSendPacketBool(CommandCode code, params object[] parameters)
        {
            LowCheckAnswerForErrors(LowExecute(LowBuildLine(code, parameters)));
            return true;
        }

        private bool LowSendPacketPay(CommandCode code, params object[] parameters)
        {
            return LowSendPacketBool(code, parameters);
        }

        /// <summary>
        /// The terminal's "name:value" lines of a card command.
        /// </summary>
        private IEnumerable<string> LowReceivePacketPay(CommandCode code, string parameter)
        {
            var answer = LowExecute(LowBuildLine(code, new object[] { parameter }));
            LowCheckAnswerForErrors(answer);
            return LowSplitAnswer(answer).Where(e => !e.StartsWith("00/")).ToList();
        }

        /// <summary>
        /// Fields of a device variable; [0] is its name.
        /// </summary>
        private IList<string> LowGetProperty(string name)
        {
            return LowGetData(CommandCode.getVariable, name);
        }

        /// <summary>
        /// The fields (';') of the "00/" answer to a read command.
        /// </summary>
        private IList<string> LowGetData(CommandCode code, params object[] parameters)
        {
            var answer = LowExecute(LowBuildLine(code, parameters));
            LowCheckAnswerForErrors(answer);
            var line = LowSplitAnswer(answer).FirstOrDefault(e => e.StartsWith("00/")) ?? "00/";
            return line.Substring(3).Split(';');
        }

        private static string[] LowSplitAnswer(string answer)
        {
            return (answer ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private string LowExecute(string script)
        {
            var comm = Comm ?? throw new CommunicationException(NotConnectedText);
            var timeout = readTimeoutCurrent > 0 ? readTimeoutCurrent : ReadTimeout;
            var task = Task.Run(() => comm.ScriptExecute(script));
            if (Task.WhenAny(task, Task.Delay(timeout > 0 ? timeout : Timeout.Infinite)).Result != task)
                throw new CommunicationException($"Zariadenie neodpovedalo do {timeout} ms.");
            var answer = task.GetAwaiter().GetResult();
            if (GlobalGalviren.IsDebugMode)
                GlobalGalviren.ServerManager.LogAction($"Pegas: {script} => {answer}");
            return answer;
        }

        /// <summary>
        /// One command line: the code and the parameters separated by ';'.
        /// </summary>
        private static string LowBuildLine(CommandCode code, object[] parameters)
        {
            var line = new StringBuilder(((int)code).ToString(CultureInfo.InvariantCulture));
            foreach (var parameter in parameters ?? new object[0])
            {
                line.Append(';');
                var text = parameter switch
                {
                    null => "",
                    bool b => b ? "1" : "0",
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => parameter.ToString()
                };
                foreach (var c in encoding.GetString(encoding.GetBytes(text)))
                    line.Append(c < ' ' ? "~" + ((int)c).ToString("X2") : c.ToString());
            }
            return line.ToString();
        }

        #endregion Script

        #region Device data

        private FirmwareInfo FwInfo
        {
            get
            {
                if (fwInfo == null)
                {
                    var values = LowGetProperty("FW");
                    fwInfo = new FirmwareInfo { Version = Field(values, 1), Version2 = Field(values, 2), Revision = Field(values, 3), TextInfo = Field(values, 4) };
                }
                return fwInfo;
            }
        }

        /// <summary>
        /// VAT levels of the device: ident, rate, level.
        /// </summary>
        private List<VatInfo> VatTable
        {
            get
            {
                if (vatTable == null)
                {
                    var values = LowGetProperty("VAT");
                    vatTable = new List<VatInfo>();
                    for (int i = 1; i + 2 < values.Count; i += 3)
                        vatTable.Add(new VatInfo { Ident = values[i], Vat = values[i + 1].ToDecimal(-1m) ?? -1m, VatLevel = (VatLevel)(ToolsLocal.ToInt(values[i + 2]) ?? 0) });
                }
                return vatTable;
            }
        }

        /// <summary>
        /// Payment types of the device: number, name, round type, overpay allowed.
        /// </summary>
        private List<PaymentItem> PaymentConfiguration
        {
            get
            {
                if (paymentConfigurationCache == null)
                {
                    var values = LowGetProperty("PAY");
                    paymentConfigurationCache = new List<PaymentItem>();
                    for (int i = 1; i + 3 < values.Count; i += 4)
                        paymentConfigurationCache.Add(new PaymentItem { PaymentNo = ToolsLocal.ToInt(values[i]) ?? 0, Name = values[i + 1], RoundType = ToolsLocal.ToInt(values[i + 2]) ?? 0, Owerpay = values[i + 3] == "1" });
                }
                return paymentConfigurationCache;
            }
        }

        private PaymentItem CashPayment
        {
            get
            {
                return cashPaymentCache ??= PaymentConfiguration.FirstOrDefault(e => e.MediumTye == MediumOfPayment.Cash)
                    ?? throw new MessageException("Zariadenie nemá nastavené platidlo hotovosť.", TraceEventType.Error);
            }
        }

        private DeviceStatus LowGetDeviceStatusPay()
        {
            var values = LowGetProperty("ST");
            return new DeviceStatus { StatusS = ToolsLocal.ToInt(Field(values, 1)) ?? 0, TestModeOn = Field(values, 2) == "1", FirmwareVersion = Field(values, 3) };
        }

        private DateTime LowGetDateTime()
        {
            return Field(LowGetProperty("DT"), 1).ToDateTime("ddMMyyyyHHmmss") ?? throw new CommunicationException("Chybná odpoveď.");
        }

        private DocInfo LowGetLastBill()
        {
            return ToDocInfo(LowGetData(CommandCode.getLastParagon));
        }

        /// <summary>
        /// The document the device stored for the transaction ID (bill guid); null when it has none.
        /// </summary>
        private DocInfo LowGetParagonData(string guid)
        {
            try
            {
                return ToDocInfo(LowGetData(CommandCode.getParagonIDs2, guid));
            }
            catch (CommunicationException)
            {
                return null;
            }
        }

        private void LowCancelParagon(string guid)
        {
            LowSendPacketBool(CommandCode.destroyParagon, guid);
        }

        /// <summary>
        /// Document fields: number, day closure number, date, OKP, UID.
        /// </summary>
        private static DocInfo ToDocInfo(IList<string> values)
        {
            return new DocInfo
            {
                No = ToolsLocal.ToInt(Field(values, 0)) ?? 0,
                DayNo = ToolsLocal.ToInt(Field(values, 1)) ?? 0,
                Day = Field(values, 2).ToDateTime("ddMMyyyyHHmmss") ?? DateTime.Now,
                OKP = string.IsNullOrEmpty(Field(values, 3)) ? null : Field(values, 3),
                UID = string.IsNullOrEmpty(Field(values, 4)) ? null : Field(values, 4)
            };
        }

        private static string Field(IList<string> values, int index)
        {
            return index < values.Count ? values[index] : "";
        }

        #endregion Device data

        #region Text

        /// <summary>
        /// Queues a text line of the open receipt (fiscal or free text); an empty text is sent only when printEmpty.
        /// </summary>
        private void SendText(bool fiscal, MessageType type, string text, bool printEmpty, FontAttribute fa = null, DateTime? priceTime = null)
        {
            var length = GetLineLength(fa, fiscal);
            text = type switch
            {
                MessageType.DashLine => new string('-', length),
                MessageType.DotLine => new string('.', length),
                MessageType.EmptyLine => "",
                _ => text ?? ""
            };
            if (text.Length == 0 && !printEmpty)
                return;
            LowPrintMessage(fiscal, UpdateTextByFont(ConvertToFMChar(text), fa));
        }

        /// <summary>
        /// Double width is switched on for the line by its escape.
        /// </summary>
        private string UpdateTextByFont(string text, FontAttribute fa)
        {
            return fa != null && fa.DoubleWidth ? dw + text : text;
        }

        /// <summary>
        /// Printer bytes as ~XX escapes.
        /// </summary>
        private string GetPrinterESC(int[] codes)
        {
            return string.Concat(codes.Select(e => "~" + e.ToString("X2")));
        }

        private void LowPrintOnPrinter(string escapes)
        {
            LowSendPacketBool(CommandCode.setEscapeSequence, escapes);
        }

        #endregion Text

        #region Slips

        private void PrintMessagesMerchant()
        {
            PrintMessages(printBillMerchant, Config.PrintMerchantCodes, PegasResources.PegasPrintFailedMerchant);
        }

        /// <summary>
        /// A cancel's customer slips are titled as storno.
        /// </summary>
        private void PrintMessagesCustomer(bool isCancel)
        {
            if (isCancel)
                printBillCustomer.ForEach(e => e.DocumentName = string.Format(PegasResources.PayTeyaPrintStorno, e.DocumentName));
            PrintMessages(printBillCustomer, Config.PrintCustomerCodes, PegasResources.PegasPrintFailedCustomer);
        }

        /// <summary>
        /// Prints the queued slips on the devices of the codes, or on this device when there are none.
        /// </summary>
        private void PrintMessages(List<Bill> bills, string codes, string failedText)
        {
            foreach (var bill in bills.ToList())
            {
                try
                {
                    if (string.IsNullOrEmpty(codes))
                        SendBill(bill);
                    else
                        GlobalGalviren.DoOnExternalDevice<ICash>(c => c.SendBill(bill), codes);
                }
                catch (Exception ex)
                {
                    GlobalGalviren.HandleException(ex, true, failedText);
                }
            }
            bills.Clear();
        }

        #endregion Slips

        /// <summary>
        /// Error of the protected storage (PPEKK), read from B51 after error 253.
        /// </summary>
        private void ThrowPPEKKEx(int code)
        {
            throw new CommunicationException($"Chyba PPEKK {code}.") { ErrorCode = code };
        }

        /// <summary>
        /// Zápis polohy pokladnice (IEKasaRegisterLocation).
        /// </summary>
        public void SetLocation(EKasaLocation location) => LowSetLocation(location);
    }
}
