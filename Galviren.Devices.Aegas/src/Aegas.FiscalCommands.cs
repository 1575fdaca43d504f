using System;
using System.Linq;
using System.Xml.Serialization;
using Tools;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Galviren.Models.Devices;
using Tools.ComponentModel;

namespace Galviren.Devices.Aegas
{
    public partial class Aegas : IOutputDriver, IDisposable, ICashEKasa, ICash, ICustomerDisplay, IEKasaRegisterLocation, ITerminal, ITerminalPrintCopyLast
    {
        public DeviceType DeviceType { get { return DeviceType.Aegas; } }

        public string MyDeviceName { get { return "Pegas"; } }

        #region Ekasa

        /// <summary>
        /// Low začiatok dokladu
        /// </summary>
        /// <param name="type">Typ dokladu</param>
        /// <param name="docUID">UID dokladu</param>
        /// <param name="graphicHeaderNo">Číslo grafickej/štruktúrovanej hlavičky tlačenej pri vybratí súčtu.
        /// 0 - grafická/štruktúrovaná hlavička podla nastavenia prev. grafická/štruktúrovaná hlavička,
        /// 1 - žiadna grafická/štruktúrovaná hlavička,
        /// 2..3 - grafická/štruktúrovaná hlavička 2..3 </param>
        /// <param name="bill">Účtenka</param>
        private void LowBeginReceipt(FiscalReceiptType type, int graphicHeaderNo, string docUID = null, Bill bill = null)
        {
            if (GlobalGalviren.IsDebugMode) 
                GlobalGalviren.ServerManager.LogAction($"Zaciatok dokladu: {type}, uid: {docUID}");

            // The counter starts at -1 so that the pre-increment below gives 0 for the opening
            // command. Every later command sends LastLineNo modulo 10, so the numbers run 0..9 and
            // then wrap around to 0.
            LastLineNo = -1;

            LowAddSendPacket(CommandCode.setFiscalReceiptSC, new object[] { ++LastLineNo % 10, (int)type, 0, 0, 1, graphicHeaderNo });
            if (!string.IsNullOrEmpty(docUID))
            {
                LowAddSendPacket(CommandCode.setTransactionID2, new object[] { docUID }); // čislo QR kódu (UUID) SK takze označende originál x kópia
            }

            // Both the number and the date of the original receipt must be present. Only then is
            // the pair sent, for the QR code printed on copies.
            if (bill?.EKasaData?.cisloParagon != null && bill?.EKasaData?.datumParagon != null)
            {
                LowAddSendPacket(CommandCode.setOriginalFiscalReceiptNumberAndDateTimeForCopy,
                    new object[] { bill?.EKasaData?.cisloParagon, bill?.EKasaData?.datumParagon?.ToString("ddMMyyyyHHmmss") ?? "" }); // údaje potrebné pre naplnenie QR kódu do tlače kópií
            }

            // kontrolujem ci email oswiadczenie ma je validny, pripadne ho neposiam => IT-6022
            string emailOrigValue = bill?.EKasaData?.email;
            // The address is sent only if it is at most 254 characters long and matches the
            // pattern. Otherwise setEmail is left out altogether, and the device then falls back
            // to its own default handling.
            if (!string.IsNullOrEmpty(emailOrigValue) && emailOrigValue.Length <= 254)
            {
                var pattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
                var validEmailRegex = new Regex(pattern);
                if (validEmailRegex.IsMatch(emailOrigValue))
                {
                    LowAddSendPacket(CommandCode.setEmail, new object[] { emailOrigValue });  // email, na ktorý má byť zaslaný paragón (v prípade off-line je táto informácia uložená v EÚ SD a odoslaná až po prechode do on-line režimu). Ak je parameter neprítomný, potom sa vymaže pôvodná hodnota v EÚ SD a e-mail sa posiela na prevádzkové zariadenie. 
                }
            }

            // kontrolujem ci mam definovany CustomerIDType (typKod > 0), spravil som toto kvoli tomu, lebo akceptovali sme pre EET kontrolu aj, ak nie je vyplnene dic (v pripade priznanej dane), nasledne tam dali kod z dokladu aj ked typKod bol 0, a to je raz nevalidny request, lebo kod je voliteľný parameter, len keď je uvedený typ, spravil som tu kontrolu [WEB-1157]
            if (!string.IsNullOrEmpty(bill?.CustomerData?.kod) && bill.CustomerData?.typKod > CustomerIDType.None)
            {
                // The pattern has no end anchor, so only the start of the code (1 to 50 letters or
                // digits) is checked. Longer codes, or codes with other characters after that
                // start, still pass.
                if (new Regex("^[0-9a-zA-Z]{1,50}").IsMatch(bill?.CustomerData?.kod)) // astecne ocakávam, ale esa bude meniť teda musim kontrolovat aj jeho
                {
                    if (bill?.CustomerData?.typKod != CustomerIDType.None) // kontrola podla form. XSD
                    {
                        LowAddSendPacket(CommandCode.setCustomerID, new object[] { bill?.CustomerData?.kod, (int) bill?.CustomerData?.typKod });
                    }
                }
            }
        }

        /// <summary>
        /// Low koniec dokladu
        /// </summary>
        /// <param name="graphicFooterNo">Číslo grafickej/štruktúrovanej päty tlačenej pri vybratí súčtu.
        /// 0 - grafická/štruktúrovaná päta podla nastavenia prev. grafická/štruktúrovaná päta,
        /// 1 - žiadna grafická/štruktúrovaná päta,
        /// 2..3 - grafická/štruktúrovaná päta 2..3 </param>
        /// <param name="resetAdditionalHeader">true resetuje platnosť AH (false do platnosti ostáva)</param>
        /// <param name="resetAdditionalFooter">true resetuje platnosť AF (false do platnosti ostáva)</param>
        private void LowEndReceipt(int graphicFooterNo, bool resetAdditionalHeader = false, bool resetAdditionalFooter = false)
        {
            LowAddSendPacket(CommandCode.closeFiskalReceipt, new object[] { ++LastLineNo % 10, graphicFooterNo });
            if (resetAdditionalHeader) LowAddSendPacket(CommandCode.setAdditionalHeader, new object[] { "" });
            if (resetAdditionalFooter) LowAddSendPacket(CommandCode.setAdditionalFooter, new object[] { "" });
            try
            {
                // The buffer is sent only when the receipt is closed. Errors that came up on any
                // item of the receipt are therefore reported here, not when each item was added.
                var strAns = LowSendPacketBuffer(); // kvoli errorom na uctence
                // The buffer is cleared before the answer is checked, so a thrown error does not
                // leave stale packets for the next receipt.
                LowClearSendPacket();
                LowCheckAnswerForErrors(strAns);
            }
            catch (CommunicationException ex)
            {
                // Error 253 does not carry the cause itself, so the device status is read to raise
                // a more specific exception. Any other communication error is rethrown unchanged.
                if (ex.ErrorCode == 253)
                {
                    CheckLastError();
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // The line counter is reset even when sending or checking fails, so the next
                // receipt always starts numbering from zero.
                LastLineNo = -1;
            }
        }

        /// <summary>
        /// Zistenie chyby na errore 253
        /// </summary>
        internal void CheckLastError()
        {
            // Fields of property B51 are checked in a fixed order: a positive value in field 1
            // first, then a negative value in field 3, then a negative value in field 2. Only the
            // first hit throws. Fields that are missing or not numeric count as 0 and are skipped.
            var values = LowGetProperty("B51");
            var errCode1 = ToolsLocal.ToInt(values[1]) ?? 0;
            if (errCode1 > 0)
            {
                ThrowPPEKKEx(errCode1);
            }

            var errCode3 = ToolsLocal.ToInt(values[3]) ?? 0;
            if (errCode3 < 0)
            {
                ThrowSFSEx(errCode3);
            }

            var errCode2 = ToolsLocal.ToInt(values[2]) ?? 0;
            if (errCode2 < 0)
            {
                ThrowEx(errCode2);
            }
        }

        /// <summary>
        /// sprva odpovede z tlaceni kde sú potencialne chyby
        /// </summary>
        /// <param name="answer"></param>
        internal void LowCheckAnswerForErrors(string answer)
        {
            // An empty answer, or one shorter than five characters, cannot contain a status, so it
            // is treated as having no error.
            if (string.IsNullOrEmpty(answer) || answer.Length < 5) return;
            // If the last five characters begin with "00/", the final status is success and the
            // rest of the answer is not examined.
            if (answer.Substring(answer.Length - 5).StartsWith("00/")) return;
            // Lines starting with "00/", "-1/" or "99/" are skipped, and the first remaining line
            // is taken as the one that carries the error.
            var str = answer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).SkipWhile(e => e.StartsWith("00/") || e.StartsWith("-1/") || e.StartsWith("99/")).FirstOrDefault();
            if (str == null) return;
            var codeNumberLocal = ObjectExtensions.ToInt(str.Substring(0, str.IndexOf('/'))) ?? -9999;
            if (codeNumberLocal < 0 && codeNumberLocal != -9999)
            {
                // A negative code arrives as a signed byte, so it is mapped into 0..255; for
                // example -3 becomes 253. The sentinel -9999 (no number parsed before the slash)
                // is left as it is.
                codeNumberLocal = 256 + codeNumberLocal; //pre Pegas signed byte, záporné čísla chýb sú zobrazované ako hodnoty nad 128
            }
            if (GlobalGalviren.IsDebugMode)
                GlobalGalviren.ServerManager.LogAction($"Error: {codeNumberLocal} Line:{str}");
            // A positive code goes to ThrowEx. Any other code, including the -9999 sentinel, ends
            // up as a CommunicationException that carries the raw line and the code.
            if (codeNumberLocal > 0)
            {
                ThrowEx(codeNumberLocal);
            }
            CommunicationException ex = new CommunicationException(str);
            ex.CodeNumber = codeNumberLocal;
            throw ex;
        }

        /// <summary>
        /// Nastavenie dátumu/času
        /// </summary>
        /// <param name="dateTime">Dátum/čas, na ktorý chceme nastaviť EKasa</param>
        private void LowSetDate(DateTime dateTime)
        {
            try
            {
                LowSendPacketBool(CommandCode.setDateTime, new object[] { dateTime.ToString("ddMMyyyyHHmmss") });
            }
            catch (CommunicationException e)
            {
                // If the device refuses the new time and that time is later than the device clock,
                // the original error is rethrown. If the target is earlier, the refusal is
                // reported as an attempt to set the clock backwards.
                var time = LowGetDateTime();
                if (time < dateTime)
                {
                    throw e;
                }
                throw new MessageException($"Nie je možné posunúť čas dozadu viac ako do '{time.ToString("dd.MM.yyyy HH:mm:ss")}'. Ak chcete čas zmeniť, počkajte do tohto času.", System.Diagnostics.TraceEventType.Error) {EventTypeApp = System.Diagnostics.TraceEventType.Error};
            }
        }

        /// <summary>
        /// Nastavenie atrinútov fontov
        /// </summary>
        /// <param name="fontAttribute"></param>
        private void LowSetFontAttribute(FontAttribute fontAttribute)
        {
            if (fontAttribute == null)
            {
                fontAttribute = new FontAttribute();
            }
            var smODL = "";
            // Sends ESC E n to turn bold on or off, then ESC - n for underline, where n is 1 or 0.
            // A null attribute means both are off.
            smODL += GetPrinterESC(new[] { 27, 69, Convert.ToInt32(fontAttribute.Bold) });
            smODL += GetPrinterESC(new[] { 27, 45, Convert.ToInt32(fontAttribute.Underline) });
            LowPrintOnPrinter(smODL);
        }

        /// <summary>
        /// Získanie PegasEKasaBillFormatSettings, ak neexistuje tak vytvorí
        /// </summary>
        /// <param name="isFiscalMode"></param>
        /// <returns></returns>
        private PegasEKasaBillFormatSettings GetFormatSetting(bool isFiscalMode)
        {
            // Separate settings are created lazily, once for fiscal mode and once for non-fiscal
            // mode, and then reused.
            if (isFiscalMode == false && this.formatSettingsNoFiskalMode == null)
                this.formatSettingsNoFiskalMode = new PegasEKasaBillFormatSettings(this, isFiscalMode, TotalDesc.Empty);
            if (isFiscalMode == true && this.formatSettingsFiskalMode == null)
                this.formatSettingsFiskalMode = new PegasEKasaBillFormatSettings(this, isFiscalMode, TotalDesc.Empty);
            PegasEKasaBillFormatSettings formatsetting = isFiscalMode == false ? this.formatSettingsNoFiskalMode : this.formatSettingsFiskalMode;
            return formatsetting;
        }
        /// <summary>
        /// Vráti dĺžku riadku podľa fiškálneho módu
        /// </summary>
        /// <param name="fa"></param>
        /// <param name="isFiscalMode">Ak true je fiškálny mód, ak false -- nefiškálny</param>
        /// <returns></returns>
        public int GetLineLength(FontAttribute fa, bool isFiscalMode)
        {
            var formatsetting = GetFormatSetting(isFiscalMode);
            return (formatsetting.GetLineLength(fa));
        }

        /// <summary>
        /// Vytlačí kópiu posledného dokladu
        /// </summary>
        private void LowPrintDuplicate()
        {
            try
            {
                // Printing a copy can take longer than a normal command, so the longer print
                // timeout is used. The normal timeout is restored even if the command fails.
                SetReadTimeout(ReadTimeoutForPrint);
                LowSendPacketBool(CommandCode.repeatParagon);
            }
            finally
            {
                SetReadTimeout(ReadTimeout);
            }
        }

        /// <summary>
        /// Tlač reportu
        /// </summary>
        /// <param name="reportType">Typ reportu, 1 – sumárny report, 2 – zaznamenaný report</param>
        /// <param name="pointoutType">Typ výberu údajov pre výpis, 0 – prvý až posledný záznam, 1 – vyhľadanie záznamu podľa dátumu, vrátane dátumu nastavenia ZM, <dátum>, 2-<číslo príkazu> vyhľadanie záznamu podľa zadaného čísla príkazu reportu, <číslo príkazu>1 – vyhľadanie v rozsahu od–do podľa dátumu, vrátane dátumu nastavenia ZM, <od>, <dátum>, <od>, <do> 12 – vyhľadanie v rozsahu od–do podľa čísla príkazu reportu, <od>, <číslo príkazu>, <od>, <do>21 – vyhľadanie v rozsahu od–do podľa dátumu, vrátane dátumu nastavenia ZM, <dátum>, <od>, <do>2-<od>/<do> vyhľadanie v rozsahu od–do podľa čísla príkazu reportu, <od>-<číslo príkazu>,<od>/<do>,<od>-<do></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        private void LowPrintReport(int reportType, int pointoutType, string startPoint, string endPoint)
        {
            try
            {
                LowSendPacketBool((reportType == 1 ? CommandCode.printSumReport : CommandCode.printRecordedReport), new Object[] { pointoutType, startPoint, endPoint });
            }
            finally
            {
                // Restores the normal timeout, although this method never sets a different one.
                SetReadTimeout(ReadTimeout);
            }
        }
        /// <summary>
        /// Tlak položky paragónu
        /// </summary>
        /// <param name="isNegativeBill"></param>
        /// <param name="description">Textové informácie k položke. Maximálna dĺžka je 40 znakov</param>
        /// <param name="quantity">Predaná alebo vrátená položka</param>
        /// <param name="vatId">Názov VAT skupiny. Maximálna dĺžka je 1 stĺpec</param>
        /// <param name="unitPrice">Jednotková cena uvedená na lístku</param>
        /// <param name="unitName">Jednotky. Maximálna dĺžka je 3 stĺpce</param>
        /// <param name="billItem">Item</param>
        /// <param name="billType"></param>
        private void LowPrintRecItem(bool isNegativeBill, string description, decimal itemPrice, decimal quantity, string vatId, decimal unitPrice, string unitName, FontAttribute fontAtt, BillItem billItem, FiscalReceiptType? billType = null)
        {
            int? IsRefund = 0;
            CommandCode command = CommandCode.itemSale;
            // A negative quantity marks a refund. A returnable container with no canceled link is
            // sent as a container return; every other negative item is sent as a negative item.
            if (quantity < 0)
            {
                if (billItem.ReturnableContainer && string.IsNullOrEmpty(billItem.CanceledLink))
                {
                    command = CommandCode.returnableContainerReturn;
                }
                else
                {
                    command = CommandCode.itemNegative;
                }

                IsRefund = 1;
            }

            // A unit longer than 3 characters is dropped. A 3-character unit that starts with a
            // digit is also dropped.
            if (!string.IsNullOrEmpty(unitName) && unitName.Length > 3)  // length 3
            {
                unitName = "";
            }
            else if (!string.IsNullOrEmpty(unitName) && unitName.Length == 3)
            {
                if (ToolsLocal.ToInt(unitName[0].ToString()) != null)
                {
                    unitName = "";
                }
            }

            // The amounts are sent as absolute values; the direction comes only from the command
            // chosen above. Quantity is rounded to 3 places and prices to 2, with midpoints
            // rounded away from zero.
            itemPrice = Math.Abs(Round(itemPrice, 2));  // vzdy kladne
            quantity = Math.Abs(Round(quantity, 3)); // vzdy kladne
            unitPrice = Math.Abs(Round(unitPrice, 2)); // vzdy kladne
            unitName = ConvertToFMChar(unitName);
            if (String.IsNullOrEmpty(description)) description = ""; // ak nie je nasetovane tak pegas vertikalne nezarovna exactne
            description = ConvertToFMChar(description);
            if (description.Length > 40)
            {
                description = description.Substring(0, 40);
            }

            // The device expects a decimal point. Under a culture that uses a comma, 1.5 would
            // print as "1,5", so the comma is replaced to give "1.5".
            string qtty = quantity.ToString().Replace(",", ".");
            int itemNumber;

            string invoiceNo = null;
            if (billType == FiscalReceiptType.Invoice && !string.IsNullOrEmpty(billItem.DocumentLink))
            {
                invoiceNo = billItem.DocumentLink;
                LowAddSendPacket(CommandCode.setInvoiceNumber, new object[] { invoiceNo });
            }

            SetFontAttribute(fontAtt);

            string canceledLink = null;
            if (IsRefund == 1 && !string.IsNullOrEmpty(billItem.CanceledLink))
            {
                canceledLink = billItem.CanceledLink;
            }

            // On an invoice refund with no canceled link, the invoice number is used as the link
            // to the canceled document.
            if (IsRefund == 1 && billType == FiscalReceiptType.Invoice && !string.IsNullOrEmpty(invoiceNo) && string.IsNullOrEmpty(canceledLink))
            {
                canceledLink = invoiceNo;
            }

            // vratna flaska ma skupinu  od 2025  (February) EKaSa FW 25.2 - kvôli implementácii vratnej flaše
            if (billItem.ReturnableContainer && this.FwInfo.IsNewReturnableContainer)
            {
                vatId = "X";
            }

            // Items claim the next line number in the same way as the pre-increment used by the
            // other commands, so the numbering stays continuous.
            itemNumber = LastLineNo + 1;
            LastLineNo = itemNumber;
            LowAddSendPacket(command, new object[] { itemNumber % 10, UpdateTextByFont(description, fontAtt), itemPrice, vatId, qtty, unitPrice, unitName, canceledLink, }); 
            // A zero-VAT item gets a reason code. The code is the enum value minus one, so enum
            // value 1 is sent as 0.
            if (!billItem.ReturnableContainer && billItem.Dph.Value == 0m && billItem?.VATExcludeReason != VATExcludeType.None)
            {
                LowAddSendPacket(CommandCode.popis0DPH, new object[] { (int)billItem.VATExcludeReason - 1 }); // (VATExcludeType-1) pretože povolené sú nižšie čísla ako sú v XSD definované kvoli dph skupine s číslom 0
            }

            // vratna flaska ma iba skupinu E a od 2025 (February) EKaSa FW 25.2 - kvôli implementácii vratnej flaše sa necita dph podmienka
            if (billItem.ReturnableContainer && command != CommandCode.itemNegative && !this.FwInfo.IsNewReturnableContainer)
            {
                LowAddSendPacket(CommandCode.popis0DPH, new object[] { 1 }); // (VATExcludeType-1) pretože povolené sú nižšie čísla ako sú v XSD definované kvoli dph skupine s číslom 0
            }

            // DIC, len ak je vyplnene :)
            if (!string.IsNullOrEmpty(billItem.VATLink))
            {
                if (billItem.VATLinkType == CustomerIDType.ForeigneDIC || billItem.VATLinkType == CustomerIDType.DIC)
                {
                    // The flag is 1 for a domestic tax ID and 0 for a foreign one.
                    LowAddSendPacket(CommandCode.setSellerID, new object[] { billItem.VATLink, (billItem.VATLinkType != CustomerIDType.ForeigneDIC) ? 1 : 0 });
                }
            }
        }

        /// <summary>
        /// Tlač položky paragónu - pri príjme poukazu 
        /// </summary>
        /// <param name="description">Textové informácie k položke, veľkosť textu je limitovaná dĺžkou tlačového riadku fiškálnej pokladnice.</param>
        /// <param name="quantity">Predaná a vrátená položka</param>
        /// <param name="vatId">Názov VAT skupiny</param>
        /// <param name="unitPrice">Jednotková cena uvedená na lístku/poukážke</param>
        /// <param name="couponNo">Číslo poukazu, maximálny počet znakov čísla žetónu je 50. V prípade, že platenie žetónom nemá číslo, nutné v závere pridať ; ako oddeľovač pre prázdny parameter.</param>
        private void LowPrintRecCoupon(string description, decimal quantity, string vatId, decimal itemPrice, string couponNo)
        {
            CommandCode command = CommandCode.vymenaPoukazu;

            itemPrice = Math.Abs(Round(itemPrice, 2));  // vzdy kladne
            // Coupon quantity is rounded to a whole number, for example 2.5 becomes 3.
            quantity = Math.Abs(Round(quantity, 0)); // vzdy kladne

            if (String.IsNullOrEmpty(description)) description = ""; // ak nie je nasetovane tak pegas vertikalne nezarovna exactne
            description = ConvertToFMChar(description);
            if (description.Length > 40)
            {
                description = description.Substring(0, 40);
            }
            string qtty = quantity.ToString().Replace(",", ".");
            // Coupon numbers longer than 50 characters are cut to 50. A null number throws at this
            // point.
            if (couponNo.Length > 50)
            {
                couponNo = couponNo.Substring(0, 50);
            }
            LowAddSendPacket(command, new object[] { description, qtty, vatId, itemPrice, couponNo });
        }

        /// <summary>
        /// Tlač Adjustmentu
        /// </summary>
        /// <param name="type">Typ Adjustmentu</param>
        /// <param name="description">Popis</param>
        /// <param name="amount">Suma</param>
        /// <param name="vatId">VAT</param>
        private void LowPrintRecItemAdjustment(PegasAdjustmentType type, string description, decimal amount, string vatId, FontAttribute fontAtt, bool isRefund, bool subTotalSent = false)
        {
            // A zero amount prints nothing and does not use up a line number.
            if (amount == 0) return;
            // The two value types are swapped depending on refund: on a sale, a value charge is
            // sent as a discount, and on a refund, a value discount is sent as a charge. Percent
            // types are left unchanged.
            if (type == PegasAdjustmentType.ChargeValue && !isRefund)
            {
                type = PegasAdjustmentType.DiscountValue;
            }

            if (type == PegasAdjustmentType.DiscountValue && isRefund)
            {
                type = PegasAdjustmentType.ChargeValue;
            }

            // ConvertToFMChar throws on null text, so a null description fails here before the
            // default text can be applied.
            description = ConvertToFMChar(description);
            if (string.IsNullOrEmpty(description))
            {
                description = type == PegasAdjustmentType.DiscountPercent || type == PegasAdjustmentType.DiscountValue ? "   Zľava" : "   Prirážka";
            }

            if (description.Length > 18)
            {
                description = description.Substring(0, 18);
            }

            SetFontAttribute(fontAtt);
            // Once a subtotal has been sent, the adjustment has to use the subtotal variant of the
            // command.
            if (subTotalSent)
            {
                LowAddSendPacket(CommandCode.subTotalPercentDiscount, new object[] { ++LastLineNo % 10, UpdateTextByFont(description, fontAtt), (byte)type, amount, vatId }); // IT-6076
            }
            else
            {
                LowAddSendPacket(CommandCode.receiptPercentDiscount, new object[] { ++LastLineNo % 10, UpdateTextByFont(description, fontAtt), (byte)type, amount, vatId });
            }
        }

        /// <summary>
        /// tlač vkladu/výberu...
        /// </summary>
        /// <param name="description"></param>
        /// <param name="amount"></param>
        private void LowCashIn(string description, decimal amount)
        {
            if (String.IsNullOrEmpty(description)) description = ""; // ak nie je nasetovane tak pegas vertikalne nezarovna exactne
            description = ConvertToFMChar(description);
            if (description.Length > 20)
            {
                description = description.Substring(0, 20);
            }

            // The third value selects the direction: 0 for a cash deposit and 1 for a withdrawal.
            // Both use the cash payment number.
            LowAddSendPacket(CommandCode.cashInOut, new object[] { ++LastLineNo % 10, description, 0, amount, CashPayment.PaymentNo });
        }

        /// <summary>
        /// tlač vkladu/výberu...
        /// </summary>
        /// <param name="description"></param>
        /// <param name="amount"></param>
        private void LowCashOut(string description, decimal amount)
        {
            if (String.IsNullOrEmpty(description)) description = ""; // ak nie je nasetovane tak pegas vertikalne nezarovna exactne
            description = ConvertToFMChar(description);
            if (description.Length > 20)
            {
                description = description.Substring(0, 20);
            }
            LowAddSendPacket(CommandCode.cashInOut, new object[] { ++LastLineNo % 10, description, 1, amount, CashPayment.PaymentNo });
        }

        private void LowSetLocation(EKasaLocation ekasaLocation)
        {
            switch (ekasaLocation.Type)
            {
                case EKasaLocationType.LongLat:
                    LowSendPacketBool(CommandCode.setLocation, new object[] { 0, ekasaLocation.Longitude, ekasaLocation.Latitude, "", "", "" });
                    break;

                case EKasaLocationType.RealEstateListing:
                    LowSendPacketBool(CommandCode.setLocation, new object[] {
                        1,
                        ekasaLocation.Municipality,
                        ekasaLocation.StreetName,
                        ekasaLocation.PropertyRegNumber,
                        ekasaLocation.BuildingNumber,
                        ekasaLocation.PostalCode
                    });
                    break;

                case EKasaLocationType.Opis:
                    LowSendPacketBool(CommandCode.setLocation, new object[] {
                        2,
                        ekasaLocation.Description,
                        "",
                        "",
                        "",
                        ""
                    });
                    break;

                default:
                    throw new MessageException($"Neznámy typ polohy : {ekasaLocation.Type}");
            }
        }

        /// <summary>
        /// Tlač informačnej správy
        /// </summary>
        /// <param name="inFiscalReceipt">Ak true tak vo fiskálnom, ak false v nefiskálnom</param>
        /// <param name="message">Správa</param>
        private void LowPrintMessage(bool inFiscalReceipt, string message)
        {
            // An empty message is skipped inside a fiscal receipt. Outside a receipt it is still
            // sent.
            if (inFiscalReceipt && string.IsNullOrEmpty(message))
            {
                return;
            }
            LowAddSendPacket(inFiscalReceipt ? CommandCode.printTextInFiscalReceipt : CommandCode.printText, new object[] { ++LastLineNo % 10, message });
        }
        /// <summary>
        /// Tlč celkovej čiastky hotovosti
        /// </summary>
        /// <param name="total">Suma za nakúpený tovar.</param>
        /// <param name="payment">[Môže byť null] Suma platby. Ak je je na platba viac ako spolu okrem prepočítanej sumy bude výška platby vypočítaná z total a payment – total bude zaokruhlené na celé desaťhalierové hodnoty smerom nadol a vypočítané bude nezaokruhlené.Výška platby v hotovosti; maximálna povolená hodnota je 9999999,99</param>
        /// <param name="paymentDescription">[Môže byť null]Textové informácie o nazvu platidla (maximálne 10 znakov, pri prekročení bude pokladnica vracať chybu)</param>
        private void LowPrintRecTotal(decimal total, decimal? payment, string paymentDescription, int paymentId)
        {
            // A null description throws here, before the default "Platba" could replace it.
            paymentDescription = ConvertToFMChar(paymentDescription);
            if (string.IsNullOrEmpty(paymentDescription))
            {
                paymentDescription = "Platba";
            }

            // The device rejects descriptions longer than 10 characters, so they are cut to 10
            // here.
            if (paymentDescription.Length > 10)
            {
                paymentDescription = paymentDescription.Substring(0, 10);
            }

            // A missing payment, or one that is zero or negative, is replaced by the total. For
            // example, total 12.30 with a null payment pays exactly 12.30.
            if (!payment.HasValue || payment <= 0)
            {
                payment = total;
            }

            LowAddSendPacket(CommandCode.payment, new object[] { ++LastLineNo % 10, paymentId, total, payment ?? 0, 0, paymentDescription, payment ?? 0 });
        }

        /// <summary>
        /// Vráti typ vat dle dph
        /// </summary>
        /// <param name="vat"></param>
        /// <returns></returns>
        private VatInfo GetVatId(decimal vat)
        {
            // Returns the first entry with a matching non-negative rate. Null entries and entries
            // with a negative rate are ignored. If nothing matches, an exception is thrown.
            foreach (VatInfo item in VatTable)
            {
                if (item != null)
                {
                    if (item.Vat >= 0)
                    {
                        if (item.Vat == vat)
                        {
                            return item;
                        }
                    }
                }
            }
            throw new MessageException($"Zariadenie nemá nastvenú daňovú hladinu {vat}%.", System.Diagnostics.TraceEventType.Warning);
        }

        #region Pomocne funkcie
        /// <param name="text"></param>
        /// <returns></returns>
        private string ConvertToFMChar(string text)
        {
            // A semicolon is replaced by a comma because the device uses it as a parameter
            // separator; for example "a;b" becomes "a,b".
            return text.Replace(';', ',');
        }

        /// <summary>
        /// Zaokrúhľuje podľa toho, či je číslo kladné alebo záporné
        /// Pretože system aj fm10 zaokruhľuje kladné čísla aj takto: (Math.Round(x, MidpointRounding.AwayFromZero))
        /// </summary>
        /// <param name="number">Zaokrúhľované číslo</param>
        /// <param name="decimals">Počet desatinných miest</param>
        public decimal Round(decimal number, int decimals)
        {
            return Aegas.RoundNumber(number, decimals);
        }

        public static decimal RoundNumber(decimal number, int decimals)
        {
            // Midpoints round away from zero in both directions, for example 2.345 becomes 2.35
            // and -2.345 becomes -2.35.
            return Math.Round(number, decimals, MidpointRounding.AwayFromZero);
        }
        #endregion
        #endregion
        #region IOutputDriver
        /// <summary>
        /// Pre externy driver ak true tak je pripojeni, pri lokalnej drajveri je vzdy true
        /// </summary>
        public bool PortOpen { get { return true; } set { } }

        /// <summary>
        /// Pokus o otvorenia pokladnicnej zasuvky
        /// </summary>
        /// <returns>True ak sa podarilo a false ak nie je k dispozicii</returns>
        public bool OpenCashDrawer()
        {
            // With no external drawer codes, the command goes to this device, and the connection
            // is always closed again afterwards. With codes set, the external drawer is opened
            // instead.
            if (string.IsNullOrEmpty(this.Config.ExternalDrawerCodes))
            {
                Connect(); // IT-4671
                try
                {
                    this.LowSendPacketBool(CommandCode.openCashBox);
                    return true;
                }
                finally
                {
                    Disconnect(); // IT-4671
                }
            }
            else
            {
                GlobalGalviren.DoOnExternalDevice<ICashDrawer>(c => c.ExtOpenCashDrawer(), this.Config.ExternalDrawerCodes);
                return true;
            }
        }
        #endregion
    }
}
