/*
 * Runs card payments on a terminal and turns each terminal answer into a filled PayData and
 * printable receipts; the class also implements register, display and eKasa interfaces. PayExecute
 * checks the request, connects, and sends a payment, refund or reversal through the Low* helpers.
 * It then polls LowGetTransactionStatus until a response arrives or Config.MaxWaitTransact runs
 * out. LowFillPayDataFromResponse copies the parsed key/value response into PayData and queues
 * receipts in printBillCustomer and printBillMerchant, built from the terminal's own receipt text
 * or from the response fields. Finally blocks print those queues after Disconnect; day reports,
 * line checks and reprints are single commands on the same comm service.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Tools;
using Tools.Text;

namespace Galviren.Devices.Aegas
{
    public partial class Aegas : Galviren.IOutputDriver, System.IDisposable, Galviren.ICashEKasa, Galviren.ICash, Galviren.ICustomerDisplay, Galviren.IEKasaRegisterLocation, Galviren.ITerminal, Galviren.ITerminalPrintCopyLast
    {
        /// <summary>
        /// Set to -1 by the constructor.
        /// </summary>
        public int LastLineNo { get; set; }

        /// <summary>
        /// Konfigurace comm driveru
        /// </summary>
        private Galviren.Devices.Aegas.ConfigAegas config;

        /// <summary>
        /// Konfigurace comm driveru
        /// </summary>
        public Galviren.Devices.Aegas.ConfigAegas Config
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// Pripojeni k zarizeni
        /// </summary>
        private ICommServiceDriverAegas commService;

        /// <summary>
        /// Replaces the connection that every LowSend/LowReceive call goes through. Dispose
        /// disposes whatever object is held here, so the instance passed in is disposed together
        /// with this driver.
        /// </summary>
        public void SetCommServiceDriver(ICommServiceDriverAegas commServiceDriver)
        {
            this.commService = commServiceDriver;
        }

        /// <summary>
        /// Pripojeni k zarizeni
        /// </summary>
        internal ICommServiceDriverAegas Comm
        {
            get { return this.commService; }
            set { this.commService = value; }
        }

        /// <summary>
        /// Info o zarizeni
        /// </summary>
        private Galviren.InfoDevice infoDevice;

        /// <summary>
        /// Returns the cached field as it stands, without asking the device.
        /// </summary>
        public InfoDevice GetDeviceInfo()
        {
            return infoDevice;
        }

        /// <summary>
        /// Info o eKase
        /// </summary>
        private InfoEKasa infoEKasa;

        /// <summary>
        /// Returns the cached field as it stands, without asking the device.
        /// </summary>
        public InfoEKasa GetInfoEKasa()
        {
            return infoEKasa;
        }

        /// <summary>
        /// Informace o fw
        /// </summary>
        private FirmwareInfo fwInfo;

        private bool fullTest = true;
        private DateTime lastFullTest = DateTime.Now;

        /// <summary>
        /// Cache payment configuration.
        /// </summary>
        private List<PaymentItem> paymentConfigurationCache;

        /// <summary>
        /// Cache cash paytment configuration item.
        /// </summary>
        private PaymentItem cashPaymentCache;

        private PrinterType currentPrinterType;

        /// <summary>
        /// Vat configuration table.
        /// </summary>
        private List<VatInfo> vatTable;

        private PegasEKasaBillFormatSettings formatSettingsNoFiskalMode;

        private PegasEKasaBillFormatSettings formatSettingsFiskalMode;

        private const string dw = "~1F";

        private DateTime? lastSendTextGroupMarkTime;

        private int lastSendTextGroupLineNo;

        private FontAttribute paperNotValidFontAttribute;

        private Bill lastPrintBill;

        internal List<string> buffPackets = new List<string>();

        private ListData printMessages = new ListData();

        /// <summary>
        /// Customer receipts queued by LowFillPayDataFromResponse. PayExecute and
        /// LowGetTransactionStatusFromService pass them to PrintMessagesCustomer in their finally
        /// blocks, after Disconnect.
        /// </summary>
        private List<Bill> printBillCustomer = new List<Bill>();

        /// <summary>
        /// Merchant receipts queued by LowFillPayDataFromResponse when Config.PrintMerchant is set.
        /// They are printed by PrintMessagesMerchant in the same finally blocks, before the
        /// customer queue.
        /// </summary>
        private List<Bill> printBillMerchant = new List<Bill>();

        /// <summary>
        /// A null config is replaced by a default ConfigAegas. A non-null config of any other
        /// IConfigDevice type is not stored, which leaves config null. In that case IseKasa and
        /// IsPay read false, and members that dereference Config directly, such as PayExecute
        /// reading MaxWaitTransact, fail.
        /// </summary>
        public Aegas(IConfigDevice config)
        {
            if (config == null)
            {
                config = new Galviren.Devices.Aegas.ConfigAegas();
            }
            if (config is Galviren.Devices.Aegas.ConfigAegas)
            {
                this.config = config as Galviren.Devices.Aegas.ConfigAegas;
            }
            LastLineNo = -1;

        }

        /// <summary>
        /// True only when a config exists and its DeviceMode has the eKasa flag; a null config
        /// yields false through the null-conditional and ?? false.
        /// </summary>
        internal bool IseKasa => this.Config?.DeviceMode.HasFlag(PegasDeviceMode.eKasa) ?? false;
        /// <summary>
        /// Same rule as IseKasa, for the PayTerminal flag.
        /// </summary>
        internal bool IsPay => this.Config?.DeviceMode.HasFlag(PegasDeviceMode.PayTerminal) ?? false;

        /// <summary>
        /// Always returns the same PayData it was given, filled in place. Each
        /// Tools.MessageException from the body becomes PayResult.Error. ErrorNo keeps any value
        /// set before the throw, for example 700 or 450, and falls back to 500. Whatever happens,
        /// the outer finally disconnects, resets progress and prints the queued merchant and
        /// customer receipts.
        /// </summary>
        public PayData PayExecute(PayData payData)
        {
            // Captured before the try so the finally can tell PrintMessagesCustomer whether this
            // was a cancel, even when the body throws early.
            bool isCancel = payData.PayMode == PayMode.Cancel;
            try
            {
                // Rejected before Connect, but the finally still calls Disconnect and the print
                // methods.
                if (payData.PayMode == PayMode.Reservation)
                {
                    throw new Tools.MessageException(Properties.PegasResources.PegasReservationNotSupported, TraceEventType.Error);
                }
                Connect();
                DeviceStatus status = this.LowGetDeviceStatusPay();
                // A StatusS of 1 stops the request with ErrorNo 700 and the status text as
                // message. The catch below keeps 700 because it only fills ErrorNo when it is
                // null.
                if (status.StatusS == 1)
                {
                    payData.ErrorNo = 700;
                    throw new Tools.MessageException(status.ToString(), TraceEventType.Warning);
                }
                // A cancel reverses by uid, the terminal id stored from the earlier payment, so it
                // cannot run without one. An enquiry polls by taskid, so it needs that instead.
                if (payData.uid.IsNullOrEmpty() && payData.PayMode == PayMode.Cancel)
                {
                    throw new Tools.MessageException(Properties.PegasResources.PegasTransactionNoTranId, TraceEventType.Error);
                }
                if (payData.taskid.IsNullOrEmpty() && payData.PayMode == PayMode.EnquiryViaService)
                {
                    throw new Tools.MessageException(Properties.PegasResources.PegasTransactionNoTranId, TraceEventType.Error);
                }
                if (payData.PayMode == PayMode.EnquiryViaService)
                {
                    // The enquiry helper has its own finally that disconnects and prints. The
                    // outer finally here then runs Disconnect and both print calls a second time.
                    return LowGetTransactionStatusFromService(payData);
                }
                if (payData.taskid.IsNullOrEmpty())
                {
                    // The generated id has one-second resolution and uses "HH", a 24-hour clock.
                    // Two calls within the same second give the same id.
                    payData.taskid = DateTime.Now.ToString("yyMMddHHmmss");
                }
                // Progress goes 10 before sending, 50 once an id is known, 90 before the response
                // is parsed, and 0 in both finally blocks.
                this.ShowProgressMethod(10);
                try
                {
                    // The deadline is fixed before the request is sent, so sending time counts
                    // against MaxWaitTransact. With a value of 60, polling stops 60 seconds after
                    // this line.
                    var i_stopTime = DateTime.Now.AddSeconds(Config.MaxWaitTransact);
                    string transactionId = null;
                    try
                    {
                        // Each helper returns the id to poll. A refund returns taskid, a cancel
                        // returns uid, and a payment returns uid, which defaults to taskid when
                        // empty.
                        if (payData.PayMode == PayMode.Refund)
                        {
                            transactionId = this.LowDoRefund(payData);
                        }
                        else if (payData.PayMode == PayMode.Cancel)
                        {
                            transactionId = this.LowDoCancel(payData);
                        }
                        else
                        {
                            transactionId = this.LowDoPayment(payData);
                        }
                    }
                    catch (CommunicationException cex)
                    {
                        payData.odpoved = PayResult.Failed;
                        if (payData.ErrorType == TraceEventType.Information)
                        {
                            payData.ErrorType = TraceEventType.Error;
                        }
                        payData.ErrorNo = 450;
                        payData.ErrorMessage = cex.Message ?? Properties.PegasResources.PayTeyaComminicationError;
                        if (GlobalGalviren.IsDebugMode)
                        {
                            GlobalGalviren.ServerManager.LogAction(payData.ErrorMessage);
                        }
                        return payData;
                    }
                    ListData o_transData = null;
                    if (transactionId != null)
                    {
                        ShowProgressMethod(50);
                        // An empty id cannot be polled, so it ends as a MessageException with
                        // ErrorNo 450, which the outer catch turns into PayResult.Error.
                        if (string.IsNullOrEmpty(transactionId))
                        {
                            payData.ErrorNo = 450;
                            throw new MessageException(Properties.PegasResources.PayTeyaTransactionNoTransactionId);
                        }
                        // Storing the polled id in taskid lets a later EnquiryViaService call with
                        // this PayData ask for the same transaction.
                        payData.taskid = transactionId;
                        // Each round first waits 1.5 s, so the first query comes 1.5 s after
                        // sending; a 60 s limit allows about 40 queries. Code 4 and every
                        // MessageException or other exception just start the next round. Another
                        // CommunicationException code falls through with o_transData still null
                        // and also loops. The loop ends at the first non-null response.
                        while (i_stopTime > DateTime.Now)
                        {
                            Thread.Sleep(1500);
                            if (GlobalGalviren.IsDebugMode)
                            {
                                GlobalGalviren.ServerManager.LogAction(Properties.PegasResources.PayTeyaTransactionCheckingState + " " + payData.ToString() + " ID:" + transactionId);
                            }
                            try
                            {
                                o_transData = this.LowGetTransactionStatus(transactionId);
                            }
                            catch (CommunicationException cex)
                            {
                                if (GlobalGalviren.IsDebugMode)
                                {
                                    GlobalGalviren.ServerManager.LogAction(Properties.PegasResources.PayTeyaTransactionCheckState + " " + cex.ToString());
                                }
                                if (cex.CodeNumber == 4)//Transakcia prebieha - treba pockat az sa dokonci,
                                {
                                    continue;
                                }
                            }
                            catch (MessageException mex) //Chyba nemusi byt fatalna. Mozno bola chyba v komunikacii
                            {
                                if (GlobalGalviren.IsDebugMode)
                                {
                                    GlobalGalviren.ServerManager.LogAction(string.Format(Properties.PegasResources.PayTeyaTransactionCheckState, mex.CodeNumber, mex.Message));
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                if (GlobalGalviren.IsDebugMode)
                                {
                                    GlobalGalviren.ServerManager.LogAction(Properties.PegasResources.PayTeyaTransactionErrorCheckState + " " + ex.ToString());
                                }
                                continue;
                            }
                            if (o_transData != null)
                            {
                                if (GlobalGalviren.IsDebugMode)
                                {
                                    GlobalGalviren.ServerManager.LogAction(string.Format(Properties.PegasResources.PayTeyaTransactionState, o_transData.GetStatusText(), null, o_transData.GetDataValue<string>("C"), transactionId, o_transData.GetDataValue<string>("A"), o_transData.GetDataValue<string>("RC"), o_transData.GetStatusReasonText(), o_transData.GetDataValue<string>("t"), null, o_transData.GetDataValue<string>("TID")));
                                }
                                if (o_transData != null)
                                {
                                    break;
                                }
                                Thread.Sleep(200);
                            }
                        }
                        // Only a run-out deadline with no response reaches this, giving ErrorNo
                        // 450 through the outer catch.
                        if (i_stopTime <= DateTime.Now && o_transData == null)
                        {
                            payData.ErrorNo = 450;
                            throw new MessageException(Properties.PegasResources.PayTeyaCommunicationError);
                        }
                    }
                    this.ShowProgressMethod(90);
                    // Also queues the receipts that the finally prints.
                    LowFillPayDataFromResponse(payData, o_transData);
                }
                finally
                {
                    this.ShowProgressMethod(0);
                }
                // Logged only when no MessageException escaped the body.
                GlobalGalviren.ServerManager.LogAction(Properties.PegasResources.PayTeyaTransactionDone + " " + payData.ToString());
            }
            catch (Tools.MessageException mex)
            {
                payData.odpoved = PayResult.Error;
                if (payData.ErrorType == TraceEventType.Information)
                {
                    payData.ErrorType = TraceEventType.Error;
                }
                // Keeps an ErrorNo set before the throw, for example 700 from the status check or
                // 450 from polling, and only falls back to 500 when none was set.
                payData.ErrorNo = payData.ErrorNo ?? 500;
                payData.ErrorMessage = string.IsNullOrEmpty(mex.Message) ? Properties.PegasResources.PayTeyaUnknowCommError : mex.Message;
                return payData;
            }
            finally
            {
                // Disconnect runs before the queued receipts are printed, and also on the early
                // returns above.
                this.Disconnect();
                ShowProgressMethod(0);
                PrintMessagesMerchant();
                PrintMessagesCustomer(isCancel);
            }
            return payData;
        }

        /// <summary>
        /// Copies a parsed terminal response into payData and queues receipts. TR is cast straight
        /// to PayResult. If TR cannot be read as an int, the result is Error with ErrorNo
        /// defaulting to 500, and nothing else is filled or queued.
        /// </summary>
        private void LowFillPayDataFromResponse(PayData payData, ListData transData)
        {
            try
            {
                payData.odpoved = (PayResult)transData.GetDataValue<int>("TR");
            }
            catch (Exception)
            {
                payData.odpoved = PayResult.Error;
                payData.ErrorType = TraceEventType.Error;
                payData.ErrorNo = payData.ErrorNo ?? 500;
                payData.ErrorMessage = Properties.PegasResources.PayTeyaTransactionNoData;
                return;
            }
            string responseId = transData.GetDataValue<string>("OP");
            // True only for PayMode.Cancel. PayMode.Refund goes through the payment branch below,
            // including its tip handling.
            bool responseWasRefund = payData.PayMode == PayMode.Cancel;
            // The terminal time is read with the "dd.MM.yy HH:mm:ss" pattern. If it cannot be
            // parsed, the current time is used.
            payData.dat_vykonane = Tools.ObjectExtensions.ToDateTime(transData.GetDataValue<string>("t"), "dd.MM.yy HH:mm:ss", DateTime.Now) ?? DateTime.Now;
            payData.terminal = transData.GetDataValue<string>("TID");
            // TranID is always the polled id added by LowGetTransactionStatus. It becomes the uid
            // that later print-receipt commands and a Cancel use.
            payData.uid = transData.GetDataValue<string>("TranID");
            if (responseWasRefund)
            {
                // A cancel compares the amount without any tip. A mismatch only raises a warning
                // when the result is success, and suma is then overwritten with the terminal
                // amount either way.
                decimal payDataAmount = payData.suma;
                decimal responseAmount = transData.GetDataValue<decimal>("C");
                if (payData.odpoved == PayResult.Succ
                    && payDataAmount != responseAmount)
                {
                    string traceMessage = string.Format(Properties.PegasResources.PayTeyaTransactionAmountNotSame, payDataAmount, responseAmount);
                    GlobalGalviren.ServerManager.LogAction(traceMessage);
                    payData.ErrorType = TraceEventType.Warning;
                    payData.ErrorMessage = traceMessage;
                }

                payData.suma = transData.GetDataValue<decimal>("C");
                payData.referencia = transData.GetDataValue<string>("S");
            }
            else
            {
                payData.referencia = transData.GetDataValue<string>("S");
                // The expected amount excludes the tip the caller sent. The response amount has
                // the terminal tip taken off. Example: suma 12.00 and tip 2.00 sent, terminal C
                // 13.00 and Tip 3.00, gives 10.00 against 10.00, so there is no warning.
                decimal payDataAmount = payData.suma - payData.tip;
                // Replaces the tip the caller sent with the one the terminal reports;
                // tip_zariadenie marks that the terminal reported a tip.
                payData.tip = transData.GetDataValue<decimal>("Tip");
                payData.tip_zariadenie = payData.tip > 0;
                decimal responseAmount = transData.GetDataValue<decimal>("C") - payData.tip;
                if (payData.odpoved == PayResult.Succ
                    && payDataAmount != responseAmount)
                {
                    string traceMessage = string.Format(Properties.PegasResources.PayTeyaTransactionAmountNotSame, payDataAmount, responseAmount);
                    GlobalGalviren.ServerManager.LogAction(traceMessage);
                    payData.ErrorType = TraceEventType.Warning;
                    payData.ErrorMessage = traceMessage;
                }
                // suma ends up as the full terminal amount with the tip included. For example, C
                // 13.00 with Tip 3.00 leaves suma 13.00 and tip 3.00.
                payData.suma = transData.GetDataValue<decimal>("C");
            }
            payData.karta_cislo = transData.GetDataValue<string>("B");
            // CT and b are joined with a space, so a missing part leaves a leading or trailing
            // space.
            payData.karta_znacka = transData.GetDataValue<string>("CT") + " " + transData.GetDataValue<string>("b");
            payData.autorizacny_kod = transData.GetDataValue<string>("A");
            Bill billPrintTrans = null;
            // A receipt built from response fields is used only when device output is off, the
            // result is success and PrintCustomer is Send. Every other case uses the terminal's
            // TextZ, which gives null when the terminal sent no customer text.
            if (!Config.PrintDeviceOutPut && payData.odpoved == PayResult.Succ && Config.PrintCustomer == PtcPrintCustomer.Send)
            {
                billPrintTrans = LowGetPrintPaper(transData, true, responseWasRefund);
            }
            else
            {
                billPrintTrans = LowGetPrintPaperDevice(transData, true, responseWasRefund);
            }
            if (billPrintTrans != null)
            {
                // no text inserted into payData.text, use default print.
                if (string.IsNullOrEmpty(payData.text))
                {
                    payData.text = this.LowBillToText(billPrintTrans, config.NormalLineLength);
                }
                // In Send mode, a receipt is queued only for a non-successful result or for a
                // Cancel or Refund.
                if (Config.PrintCustomer == PtcPrintCustomer.Send)
                {
                    //print only if payment failed, or mode was cancel or refund
                    if (payData.odpoved != PayResult.Succ || (Config.PrintCustomer == PtcPrintCustomer.Send && (payData.PayMode == PayMode.Cancel || payData.PayMode == PayMode.Refund)))
                    {
                        this.printBillCustomer.Add(billPrintTrans);
                    }
                }
                // In Device mode, every customer receipt is queued.
                if (Config.PrintCustomer == PtcPrintCustomer.Device)
                {
                    this.printBillCustomer.Add(billPrintTrans);
                }
                // In None mode, the terminal is asked to print its own customer receipt by uid. A
                // failure is reported but does not stop filling payData. None of these three
                // branches runs when billPrintTrans is null.
                if (Config.PrintCustomer == PtcPrintCustomer.None)
                {
                    try
                    {
                        this.LowSendPacketBool(CommandCode.cardPrintTransactionCustomerReceipt, payData.uid);
                    }
                    catch (Exception ex)
                    {
                        GlobalGalviren.HandleException(ex, true, Properties.PegasResources.PegasPrintFailedCustomer);
                    }
                }
            }
            if (Config.PrintMerchant)
            {
                // Here device output alone picks the terminal's TextP, whatever the result.
                // Otherwise the receipt is built from fields; a null receipt is not queued.
                Bill printTransClient;
                if (Config.PrintDeviceOutPut)
                {
                    printTransClient = LowGetPrintPaperDevice(transData, false, responseWasRefund);
                }
                else
                {
                    printTransClient = LowGetPrintPaper(transData, false, responseWasRefund);
                }
                if (printTransClient != null)
                {
                    this.printBillMerchant.Add(printTransClient);
                }
            }
            else //tlacit aj wo bez progremu, kedze je potrebne nastavit ze uz bol bloček vytlačený.
            {
                try
                {
                    this.LowSendPacketBool(CommandCode.cardPrintTransactionMerchantReceipt, payData.uid);
                }
                catch (Exception ex)
                {
                    GlobalGalviren.HandleException(ex, true, Properties.PegasResources.PegasPrintFailedMerchant);
                }
            }
            // A failed result takes its numeric PayResult as ErrorNo. Its message comes from the
            // terminal's TM only when no message was set earlier.
            if (payData.odpoved != PayResult.Succ)
            {
                if (payData.ErrorType == TraceEventType.Information)
                {
                    payData.ErrorType = TraceEventType.Error;
                }
                payData.ErrorNo = (int)payData.odpoved;
                if ((payData.ErrorMessage).IsNullOrEmpty())
                {
                    payData.ErrorMessage = transData.GetDataValue<string>("TM");
                }
            }
            else if (payData.podpis_kontrola.GetValueOrDefault(false) && payData.ErrorType != TraceEventType.Error)//Zakaznik nepotvrdil total. Zruseny nastupnou transkakciou
            {
                payData.ErrorType = TraceEventType.Warning;
                payData.ErrorNo = 100;
                if ((payData.ErrorMessage).IsNullOrEmpty())
                {
                    payData.ErrorMessage = Properties.PegasResources.PayTeyaTransactionSignInRequired;
                }
            }
        }

        /// <summary>
        /// Renders the bill unformatted at the given line width and joins the item texts with CRLF.
        /// That text goes into payData.text.
        /// </summary>
        private string LowBillToText(Galviren.Bill printReceipt, int lineLenght)
        {
            var items = printReceipt.ToStringList(new Bill.DefaultBillFormatSettings((TotalDesc)null) { DisableFormating = true, NormalLineLength = lineLenght });
            return ToolsLocal.Join(items.Select(e => e.Text).ToList(), false, "\r\n");
        }

        /// <summary>
        /// Builds a receipt from the terminal's own text, TextZ for the customer and TextP for the
        /// merchant, and returns null when that text is empty. The blank and separator BillItem
        /// instances are shared, so one object is added for every blank line or dashed line.
        /// </summary>
        private Bill LowGetPrintPaperDevice(ListData paymentData, bool isCustomer, bool isCancel, string receiptName = null, bool addStoreInfo = true)
        {
            string printText = paymentData.GetDataValue<string>(isCustomer ? "TextZ" : "TextP");
            if (string.IsNullOrEmpty(printText))
            {
                return null;
            }
            var printPaper = new Galviren.Bill()
            {//PRINT common
                IsCopy = false,
                AutoOpenDrawer = false,
                BillCutMode = BillCutMode.Full,
                TotalInfo = new TotalDesc(false, null, "", "", new FontAttribute()),
                Guid = Guid.NewGuid().ToString(),
                NonFiscal = true,
                DocumentName = receiptName ?? (isCustomer ? Properties.PegasResources.PayTeyaPrintTitleCustomer : Properties.PegasResources.PayTeyaPrintTitleMerchant)
            };
            FontAttribute norm_font = new FontAttribute(0);
            FontAttribute biiger_font = new FontAttribute(0) { Bold = true, DoubleHeight = true, DoubleWidth = true };
            BillItem printInp = new BillItem() { ItemType = ItemType.NormalText, NameCenter = false, Name = "", FontAtt = norm_font };
            BillItem printInp3 = new BillItem() { ItemType = ItemType.Separator, Name = "", NameCenter = true, FontAtt = norm_font };
            // Splitting on '\n' and trimming trailing '\r', '\n' and '\t' turns the CRLF-joined
            // text from LowGetTransactionStatus back into lines.
            var lines = printText.Split('\n').Select(e => e.TrimEnd('\r', '\n', '\t')).ToList();
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    printPaper.BillItems.Add(printInp);
                }
                else if (line.StartsWith("----"))
                {
                    printPaper.BillItems.Add(printInp3);
                }
                else if (line.StartsWith("~1B~21~30"))
                {
                    printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameCenter = true, Name = line.Replace("~1B~21~30", "").Replace("~1B~21~00", ""), FontAtt = biiger_font });
                }
                else
                {
                    printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameCenter = true, Name = line, FontAtt = norm_font });
                }
            }
            return printPaper;
        }

        /// <summary>
        /// Builds a receipt from individual response fields. Each field line is added only when its
        /// value is non-empty. A cancel leaves tip at 0, so the tip breakdown at the end appears
        /// only for other modes when the terminal reports a tip.
        /// </summary>
        private Bill LowGetPrintPaper(ListData paymentData, bool isCustomer, bool isCancel, string receiptName = null, bool addStoreInfo = true)
        {
            decimal tip = 0;
            decimal amount = 0;
            string currency = "EUR";
            if (isCancel)
            {
                amount = paymentData.GetDataValue<decimal>("C");
                currency = paymentData.GetDataValue<string>("Mena");
            }
            else
            {
                amount = paymentData.GetDataValue<decimal>("C");
                tip = paymentData.GetDataValue<decimal>("Tip");
                currency = paymentData.GetDataValue<string>("Mena");
            }
            var printPaper = new Galviren.Bill()
            {//PRINT common
                IsCopy = false,
                AutoOpenDrawer = false,
                BillCutMode = BillCutMode.Full,
                TotalInfo = new TotalDesc(false, null, "", "", new FontAttribute()),
                Guid = Guid.NewGuid().ToString(),
                NonFiscal = true,
                DocumentName = receiptName ?? (isCustomer ? Properties.PegasResources.PayTeyaPrintTitleCustomer : Properties.PegasResources.PayTeyaPrintTitleMerchant)
            };
            FontAttribute norm_font = new FontAttribute(0);
            FontAttribute bold_font = new FontAttribute(0) { Bold = true };
            FontAttribute biiger_font = new FontAttribute(0) { Bold = true, DoubleHeight = true, DoubleWidth = true };
            BillItem printInp = new BillItem() { ItemType = ItemType.NormalText, NameCenter = false, Name = "", FontAtt = norm_font };
            BillItem printInp3 = new BillItem() { ItemType = ItemType.Separator, Name = "", NameCenter = true, FontAtt = norm_font };
            string str = string.Empty;
            printPaper.BillItems.Add(printInp);
            //
            str = paymentData.GetStatusText();
            if (!string.IsNullOrEmpty(str))
            {
                str = string.Format(isCancel ? Galviren.Devices.Aegas.Properties.PegasResources.PayTeyaPrintStorno : Galviren.Devices.Aegas.Properties.PegasResources.PayTeyaPrintPayment, str);
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameCenter = true, Name = str, FontAtt = biiger_font });
            }
            str = paymentData.GetStatusReasonText();
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameCenter = true, Name = str, FontAtt = bold_font });
            }
            // Formats with the current culture's separators, so 1234.5 gives "1,234.50" under an
            // English culture, followed by the currency sign.
            str = amount.ToString("###,###,##0.00") + " " + LowGetMenaChar(currency);
            printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameCenter = true, Name = str, FontAtt = biiger_font });
            printPaper.BillItems.Add(printInp3);
            var timestamp = Tools.ObjectExtensions.ToDateTime(paymentData.GetDataValue<string>("t"), "dd.MM.yy HH:mm:ss", DateTime.Now);
            // The terminal time falls back to now, so this string is never empty and the check
            // below always passes.
            str = (timestamp ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm:ss");
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = isCustomer ? Properties.PegasResources.PayTeyaPrintTitleCustomer : Properties.PegasResources.PayTeyaPrintTitleMerchant, FontAtt = bold_font });
            }
            str = paymentData.GetDataValue<string>("TID");
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "TID", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("S");
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "POS Ref.", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("A");
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Kód schválenia", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("RC");
            if (!string.IsNullOrEmpty(str))
            {
                // A response code of "00" gets "Void" appended for a cancel and "Approved"
                // otherwise.
                if (str == "00")
                {
                    str = str + ", " + (isCancel ? "Void" : "Approved");
                }
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Kód odpovede", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("B");
            if (!string.IsNullOrEmpty(str))
            {
                // A masked number longer than four characters keeps only its last four digits
                // after the mask, so "************1234" prints as "****1234".
                if (str.Length > 4 && str.StartsWith("****"))
                {
                    str = "****" + str.Substring(str.Length - 4);
                }
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Karta", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("b");
            if (!string.IsNullOrEmpty(str))
            {
                if (!isCancel)
                {
                    str = str + " " + paymentData.GetDataValue<string>("CT");
                }
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "", FontAtt = norm_font });
            }
            str = paymentData.GetDataValue<string>("AID");
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "AID", FontAtt = norm_font });
            }
            // Always yields one of the two words, so the line is always printed.
            str = paymentData.GetDataValue<bool>("OFF") ? "OffLine" : "OnLine";
            if (!string.IsNullOrEmpty(str))
            {
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Overenie", FontAtt = norm_font });
            }

            // Shows the amount split into base and tip. For example, C 25.00 with Tip 5.00 prints
            // Suma 20.00, Prepitné 5.00 and Celkom 25.00.
            if (tip > 0)
            {
                printPaper.BillItems.Add(printInp3);
                str = (amount - tip).ToString("###,###,##0.00") + " " + LowGetMenaChar(currency);
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Suma", FontAtt = norm_font });
                str = tip.ToString("###,###,##0.00") + " " + LowGetMenaChar(currency);
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Prepitné", FontAtt = norm_font });
                str = amount.ToString("###,###,##0.00") + " " + LowGetMenaChar(currency);
                printPaper.BillItems.Add(new BillItem() { ItemType = ItemType.NormalText, NameRight = str, Name = "Celkom", FontAtt = norm_font });
            }

            printPaper.BillItems.Add(printInp);
            return printPaper;
        }


        /// <summary>
        /// Maps four currency codes to their printed sign or name. Any other code, including null,
        /// is returned unchanged.
        /// </summary>
        private string LowGetMenaChar(string mena)
        {
            if (mena == "EUR")
            {
                return "EUR";
            }
            if (mena == "CZK")
            {
                return "Kč";
            }
            if (mena == "GBP")
            {
                return "£";
            }
            if (mena == "USD")
            {
                return "$";
            }
            return mena;
        }

        /// <summary>
        /// Asks the terminal for one transaction and turns its "name:value" lines into ListData.
        /// Lines with no colon, or a colon first, are dropped. Receipt-text lines are kept out of
        /// the key/value list.
        /// </summary>
        private ListData LowGetTransactionStatus(string transactionId)
        {
            try
            {
                var r = new ListData();
                var rr = LowReceivePacketPay(CommandCode.cardGetTransactionInfo, transactionId);
                foreach (var item in rr)
                {
                    var index = item.IndexOf(':');
                    if (index > 0)
                    {
                        string name = item.Substring(0, index);
                        if (name.Equals("TextZ") == false && name.Equals("TextP") == false)
                        {
                            r.Add(new Data(name, item.Substring(index + 1)));
                        }
                    }
                }
                // Takes the first unbroken run of lines starting with TextZ and cuts the first six
                // characters off each, the key and one separator. The run is rejoined with CRLF
                // for LowGetPrintPaperDevice to split again.
                var customerPrintText = rr.SkipWhile(e => !e.StartsWith("TextZ")).TakeWhile(e => e.StartsWith("TextZ")).Select(e => e.Substring(6)).ToList();
                if (customerPrintText != null && customerPrintText.Count() > 0)
                {
                    r.Add(new Data("TextZ", ToolsLocal.Join(customerPrintText, false, "\r\n")));
                }
                var printText = rr.SkipWhile(e => !e.StartsWith("TextP")).TakeWhile(e => e.StartsWith("TextP")).Select(e => e.Substring(6)).ToList();
                if (printText != null && printText.Count() > 0)
                {
                    r.Add(new Data("TextP", ToolsLocal.Join(printText, false, "\r\n")));
                }
                // The polled id is always added as TranID, which LowFillPayDataFromResponse copies
                // into uid.
                r.Add(new Data("TranID", transactionId));
                return r;
            }
            catch (CommunicationException)
            {
                throw;
            }
        }

        /// <summary>
        /// A reversal is sent by uid alone, and that uid is returned as the id to poll.
        /// </summary>
        private string LowDoCancel(PayData payData)
        {
            decimal amount = payData.suma;
            this.LowSendPacketPay(CommandCode.cardAsyncReversal, payData.uid);
            return payData.uid;
        }

        /// <summary>
        /// The terminal is sent the total including tip: suma 20.00 with tip 2.00 sends 22.00.
        /// taskid is both sent and returned as the id to poll.
        /// </summary>
        private string LowDoRefund(PayData payData)
        {
            decimal amount = payData.suma + payData.tip;
            this.LowSendPacketPay(CommandCode.cardAsyncRefund, amount, payData.referencia, payData.taskid);
            return payData.taskid;
        }

        /// <summary>
        /// Sends the total including tip with referencia and uid, and returns uid as the id to
        /// poll.
        /// </summary>
        private string LowDoPayment(PayData payData)
        {
            decimal amount = payData.suma + payData.tip;
            if (string.IsNullOrEmpty(payData.uid))
            {
                //Kedze v PAY NB nemame ID
                //Toto je nastavena TASK ID aj na druhu stranu.
                payData.uid = payData.taskid;
            }
            this.LowSendPacketPay(CommandCode.cardAsyncPayment2, amount, payData.referencia, payData.uid);
            return payData.uid;

        }
        /// <summary>
        /// Gets transaction status from service interval. In case that last recived transaction has the same id.
        /// </summary>
        /// <param name="payData">Aktualne validovana transakcie s TASK ID.</param>
        /// <returns>Vraty vysledok transakcie. Taks ID zostane nevratany. Dalej sa s nim pracovat nesmie.</returns>
        private PayData LowGetTransactionStatusFromService(PayData payData)
        {
            // Makes one status query without polling, fills payData from it and queues receipts.
            // Code 4 is reported with the in-progress message. Both exception types leave
            // PayResult.Error with ErrorNo defaulting to 500. The finally always prints the
            // customer queue as a cancel, whatever the original mode.
            string transactionId = payData.taskid;
            try
            {
                ListData transData = this.LowGetTransactionStatus(transactionId);
                this.LowFillPayDataFromResponse(payData, transData);
            }
            catch (CommunicationException cex)
            {
                string errorMsg = cex.Message;
                if (cex.ErrorCode == 4) //Transakcia prebieha
                {
                    errorMsg = Properties.PegasResources.PegasPayTransactionInProgress;
                }
                payData.odpoved = PayResult.Error;
                if (payData.ErrorType == TraceEventType.Information)
                {
                    payData.ErrorType = TraceEventType.Error;
                }
                payData.ErrorNo = payData.ErrorNo ?? 500;
                payData.ErrorMessage = string.IsNullOrEmpty(errorMsg) ? Properties.PegasResources.PayTeyaUnknowCommError : errorMsg;
                return payData;
            }
            catch (Tools.MessageException mex)
            {
                payData.odpoved = PayResult.Error;
                if (payData.ErrorType == TraceEventType.Information)
                {
                    payData.ErrorType = TraceEventType.Error;
                }
                payData.ErrorNo = payData.ErrorNo ?? 500;
                payData.ErrorMessage = string.IsNullOrEmpty(mex.Message) ? Properties.PegasResources.PayTeyaUnknowCommError : mex.Message;
                return payData;
            }
            finally
            {
                this.Disconnect();
                ShowProgressMethod(0);
                this.PrintMessagesMerchant();
                this.PrintMessagesCustomer(true);
            }
            return payData;
        }
        /// <summary>
        /// Sends the X report for a subtotal and the Z report otherwise. The returned info is not
        /// read from the device. ReportPrinted is always true, both times are now, and ReportNo is
        /// the current day of the month.
        /// </summary>
        public DayReportInfo PayDayReport(bool onlySubTotal)
        {
            if (onlySubTotal)
            {
                this.LowSendPacketPay(CommandCode.cardPrintReportX);
            }
            else
            {
                this.LowSendPacketPay(CommandCode.cardPrintReportZ);
            }
            return new DayReportInfo
            {
                ReportPrinted = true,
                PrintDateTime = DateTime.Now,
                ReportNo = DateTime.Now.Day,
                ClosedDay = DateTime.Now
            };
        }

        /// <summary>
        /// The flag picks which of two line-check commands is sent; the result is whatever
        /// LowSendPacketPay returns.
        /// </summary>
        public bool PayLinkTest(bool noPrint = false)
        {
            if (noPrint)
            {
                return this.LowSendPacketPay(CommandCode.cardGetLineCheck);
            }
            else
            {
                return this.LowSendPacketPay(CommandCode.cardLineCheck);
            }
        }

        /// <summary>
        /// The customer copy is requested first and its result is discarded; only the merchant
        /// command's result is returned.
        /// </summary>
        public bool PayPrintCopyLast()
        {
            this.LowSendPacketBool(CommandCode.cardPrintLastTransactionCustomerReceipt);
            return this.LowSendPacketBool(CommandCode.cardPrintLastTransactionMerchantReceipt);
        }

        public event DeviceState4.ChangeStateHandler ChangeState;

        public event ShowProgressEventHandler ShowProgress;

        #region IEKasaTroubleShoot Members

        /// <summary>
        /// Always answers false, whatever port change is passed.
        /// </summary>
        public bool CheckPortIdentity(PortChangeEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Only the comm service is disposed; with none set, this does nothing.
        /// </summary>
        public void Dispose()
        {
            commService?.Dispose();
        }
        #endregion

        /// <summary>
        /// Asks the comm service to set up its binding; with no comm service set, nothing happens.
        /// </summary>
        public void InitDriver()
        {
            Comm?.InitBindding();
        }
    }
}
