/*
 * Prints a bill on a fiscal cash register and writes the device's results back onto the bill.
 * SendBill first sums the items and checks them against the payments, then connects. It either
 * prints plain non-fiscal copies, or builds a fiscal receipt from items, discounts, returned
 * coupons, payments and trailing text, and then closes it. After closing, it copies the device's
 * bill number, sale date and eKasa identifiers onto the bill. Every print job follows the same
 * order: Connect, clear the send packet, begin the receipt, send lines, end the receipt under a
 * longer read timeout, restore the timeout, and Disconnect in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tools;
using Sarah;
using Galviren.Devices.Aegas.Properties;

namespace Galviren.Devices.Aegas
{
    public partial class Aegas : IOutputDriver,
            IDisposable,
            ICashEKasa,
            ICash,
            IEKasaRegisterLocation,
            ITerminal,
            ITerminalPrintCopyLast,
            ICustomerDisplay
    {
        #region IOutputDriver Members

        /// <summary>
        /// Returns true once the receipt is printed and the bill has been updated. Any failure
        /// reaches the caller as an exception. The first pass over the items needs no device; the
        /// connection opens only after the bill passes its checks.
        /// </summary>
        public bool SendBill(Bill bill)
        {
            // A fiscal bill must already carry eKasa data, because the device fields are later
            // merged into that object.
            if (!bill.NonFiscal && bill.EKasaData == null)
                throw new MessageException(PegasResources.EKasa_NotEnableEKasaMode, TraceEventType.Error);

            // Set only by the payment check below, and only for fiscal bills. It decides whether
            // the cash drawer opens before printing.
            var needOpenCashDrawer = false;

            // Pre-pass total. Its sign later decides whether the receipt is a refund (a negative
            // total). The fiscal branch resets it and sums the items again as they are printed.
            var amountTotal = 0m;

            #region Get information about ticket, special prices

            // Non-fiscal bills skip the whole pre-pass, so they are never checked against their
            // payments.
            if (!bill.NonFiscal)
            {
                foreach (var billItem in bill.BillItems)
                {
                    // Only real sale items count. Text lines, delimiters and other item types add
                    // nothing to the total.
                    if (billItem.ItemType == ItemType.Item)
                    {
                        var amount = billItem.Price.GetValueOrDefault();
                        var amount2 = billItem.Price.GetValueOrDefault();
                        var unitPrice = billItem.UnitPrice.GetValueOrDefault();

                        var itemDiscountMountSum = 0m;
                        if (Config.SendDiscountItem && billItem.DiscountItem != null)
                            if (billItem.Quantity != null && billItem.DiscountItem.discount != null && billItem.DiscountItem.dph != null
                                && billItem.Quantity > 0 && billItem.DiscountItem.discount > 0 && billItem.DiscountItem.discountCash > 0)
                                {
                                    // Example: unit price 9.00, discountCash 1.00, quantity 2,
                                    // Price 18.00. The undiscounted unit is 10.00, the gross line
                                    // is 20.00, and the discount sum is 20.00 - 18.00 = 2.00. The
                                    // discount is only computed when quantity, percentage and cash
                                    // discount are all positive.
                                    var unitPriceDiscount = unitPrice + Round(billItem.DiscountItem.discountCash.GetValueOrDefault(), 2);
                                    var priceDiscount = unitPriceDiscount * billItem.Quantity.GetValueOrDefault();
                                    itemDiscountMountSum = Round(priceDiscount, 2) - Round(amount2, 2);

                                    // When the discount is printed as plain text, the item keeps
                                    // its net price. Otherwise it is sent at the gross price and
                                    // the discount is sent separately.
                                    if (!Config.SendDiscountItemAsText)
                                    {
                                        unitPrice = unitPriceDiscount;
                                        amount = priceDiscount;
                                    }
                                }

                        unitPrice = Round(unitPrice, 2);
                        amount = Round(amount, 2);

                        // A negative unit price stops the sale before anything reaches the device.
                        // The bill's original XML is attached to the exception.
                        if (unitPrice < 0)
                        {

                            throw new MessageException(
                                $"Položka '{billItem.Name}' nemôže mať {(unitPrice == 0 ? "nulovú" : "zápornú")} jednotkovú cenu. Predaj nie je možné vykonať.",
                                TraceEventType.Error,
                                bill.OriginalXml
                            );
                        }

                        // In gross mode the discount is subtracted and the gross amount is added
                        // below. With the example above, -2.00 + 20.00 leaves 18.00 in the total,
                        // the same as the net price.
                        if (itemDiscountMountSum > 0 && !Config.SendDiscountItemAsText)
                        {
                            amountTotal -= itemDiscountMountSum;
                        }

                        amountTotal += amount;
                    }
                }

                // When RoundingTotal is null the comparison is true, but the null-coalescing adds
                // 0, so the total is unchanged.
                if (bill.RoundingTotal?.PaymentValue != 0)
                    amountTotal += bill.RoundingTotal?.PaymentValue ?? 0;
                
                // The check runs only when there is at least one positive payment that is not an
                // overpayment, so a free sale skips it.
                if (bill.Payments.Where(x => x.MediumOfPayment != MediumOfPayment.Overpaid && x.PaymentValue > 0).Count() > 0)
                {
                    //not free site

                    var nonDiscountPayment = bill.Payments.Where(x => x.MediumOfPayment != MediumOfPayment.Overpaid);
                    if (nonDiscountPayment.Count() > 0)
                    {
                        // Returns count as negative. For example, cash 20.00 with a return of 5.00
                        // sums to 15.00.
                        var currencySumTotal = nonDiscountPayment.Sum(x => (x.MediumOfPayment == MediumOfPayment.Return ? -1 : 1) * x.PaymentValue);
                        // Only the absolute values are compared, so a refund whose sign is flipped
                        // still matches. A total of 10.00 against payments of 10.02 fails the
                        // check, while a zero on either side skips it.
                        if (currencySumTotal != 0 && amountTotal != 0 && Math.Abs(currencySumTotal) != Math.Abs(amountTotal))
                        {
                            var ex = new MessageException(
                                $"Účtenka nemá správne definované platidlá (suma platidiel:{currencySumTotal}, suma účtenky: {amountTotal}). Skontrolujte prosím nastavenie zaokrúhľovania.",
                                Config.DeniedTotalPriceWithPaymentsDiff2 ? TraceEventType.Error : TraceEventType.Warning,
                                bill.OriginalXml
                            );
                            // The setting chooses between stopping the sale and only reporting a
                            // warning, after which printing continues.
                            if (Config.DeniedTotalPriceWithPaymentsDiff2)
                                throw ex;
                            else
                                GlobalSarah.HandleException(ex, false);
                        }
                    }

                    // The drawer opens for a nonzero total when any counted payment, Return
                    // included, is not a check.
                    needOpenCashDrawer =
                        amountTotal != 0 &&
                        nonDiscountPayment.Any(_ => _.MediumOfPayment != MediumOfPayment.Check)
                        ;
                }
            }

            #endregion Get information about ticket, special prices

            // The connection is opened here and closed in the outer finally block, whether or not
            // printing succeeds.
            Connect();

            try
            {

                ShowProgressMethod(progress: 10);
                // Clears any pending packet so that header and footer text from an earlier call
                // cannot carry into this receipt.
                LowClearSendPacket();
                // A device in non-fiscal sale mode prints even fiscal bills this way. Such bills
                // get no totals, payments or eKasa data.
                if (Config.SaleMode == PegasSaleMode.NoFiscal || bill.NonFiscal)
                {
                    // Prints the original plus CountOfCopies copies. A null count prints one
                    // receipt.
                    for (int c = 0; c < (bill.CountOfCopies ?? 0) + 1; c++)
                    {
                        // The lines are formatted again for each copy, so every copy prints from
                        // fresh output of ToStringList.
                        var newBillItems = bill.ToStringList(new PegasEKasaBillFormatSettings(this, false, bill.TotalInfo));

                        LowBeginReceipt(FiscalReceiptType.NonFiscalEmptySmart, 0);
                        ShowProgressMethod(progress: 11);
                        int countOfBillItems = 0;

                        // Set only when the bill shows prices. Every line of this copy is sent
                        // with the same timestamp.
                        DateTime? priceNow = bill.ExistPriceOnBill ? (DateTime?)DateTime.Now : null;

                        foreach (var billItem in newBillItems)
                        {
                            countOfBillItems++;
                            // Progress runs from 11 towards 86. For the 2nd of 4 lines, 2/4*75 =
                            // 37.5, which truncates to 37, giving 48.
                            ShowProgressMethod(progress: 11 + (int)((decimal)countOfBillItems / newBillItems.Count * 75));
                            if (billItem.BarCode != null)
                            {
                                SendBarCode(billItem.BarCode, true);
                            }
                            else
                            {
                                SendText(false, MessageType.Text, billItem.Text, true, billItem.TextFontAtt, priceNow);
                            }
                        }

                        ShowProgressMethod(progress: 90);

                        ResetFontAttribute();
                        try
                        {
                            // Closing a receipt can take longer than a normal read, so the timeout
                            // grows with the item count. The finally block restores the default
                            // even if closing fails.
                            SetReadTimeout(timeoutRead: ReadTimeoutForPrint + ReadTimeoutPerItem * bill.BillItems.Count);

                            ShowProgressMethod(progress: 91);

                            LowEndReceipt(0, false, false);
                        }
                        finally
                        {
                            SetReadTimeout(timeoutRead: ReadTimeout);
                        }

                        ShowProgressMethod(progress: 93);
                        // Non-fiscal receipts get no document number from the device.
                        bill.NewBillNo = 0;

                        ShowProgressMethod(progress: 95);
                    }
                }
                else
                {
                    // A negative pre-pass total marks a refund. Items, adjustments and payments
                    // are then sent with their signs handled as a refund.
                    var needCashComplete = amountTotal < 0;

                    // Set when a coupon with a negative quantity is found. Those coupons are left
                    // out of the item loop and printed after the discounts.
                    var hasReturnedCoupons = false;

                    // When both conditions hold, the drawer opens here, before the receipt is
                    // begun.
                    if (needOpenCashDrawer && Config.OpenDrawerAfterPrint)
                        OpenCashDrawer();

                    #region Dodatočný text do hlavičky a päty zbernanú do PP

                    // Record whether extra header or footer text was queued, so that LowEndReceipt
                    // can be told about it.
                    bool hasBannerLines = false;
                    bool hasFooterLines = false;
                    //hlavicka
                    if (bill.BannerLines != null && bill.BannerLines.Count > 0)
                    {
                        hasBannerLines = true;
                        SentAdditionalText(CommandCode.setAdditionalHeader, bill.BannerLines);
                    }
                    //pata
                    if (bill.FooterLines != null && bill.FooterLines.Count > 0)
                    {
                        hasFooterLines = true;
                        SentAdditionalText(CommandCode.setAdditionalFooter, bill.FooterLines);
                    }
                    #endregion
                    // The header and footer packets must be queued before the receipt begins.
                    // Invoices open a different receipt type from ordinary sales.
                    LowBeginReceipt((bill.BillType == BillType.Invoice ? FiscalReceiptType.Invoice : FiscalReceiptType.Normal), config.HeaderBitmapId, bill.Guid, bill);

                    ShowProgressMethod(progress: 11);

                    // Discounts that are collected for printing after all items. In gross mode
                    // there is one entry per VAT ident; in text mode there is a single entry.
                    var discountFees = new List<PegasDiscountItem>();

                    var countOfBillItems = 0;
                    // The total is rebuilt from what is actually sent, so only items before a
                    // FinishPayment marker are counted.
                    amountTotal = 0;
                    foreach (var billItem in bill.BillItems)
                    {
                        countOfBillItems++;
                        ShowProgressMethod(progress: 11 + (int)((decimal)countOfBillItems / (decimal)bill.BillItems.Count * 75));
                        // Items after FinishPayment are not sale lines. They print after the
                        // payments as plain text.
                        if (billItem.ItemType == ItemType.FinishPayment)
                        {
                            break;
                        }
                        else if (billItem.ItemType == ItemType.Item)
                        {
                            // Coupons with a positive quantity print as ordinary items or
                            // adjustments. Only returned coupons are deferred.
                            if (billItem.ItemIsCoupon)
                            {
                                if (billItem.Quantity < 0)
                                {
                                    hasReturnedCoupons = true;
                                    continue;
                                }
                            }
                            // A separator spans the normal line length minus one. It uses dashes
                            // unless the item sets its own separator character.
                            var lineLength = this.NormalLineLength - 1;
                            // This font is used only for the separator line. It is underlined when
                            // the item has a non-empty barcode code.
                            var fontAtt = new FontAttribute()
                            {
                                Underline = billItem.BarCode != null && !string.IsNullOrEmpty(billItem.BarCode.Code)
                            };
                            string separatorLine = "";
                            if (billItem.SeparateItemFromNextItem)
                            {
                                separatorLine = String.IsNullOrEmpty(billItem.SeparatorChar)
                                    ? ToolsLocal.PadLeft("", lineLength, "-")
                                    : ToolsLocal.PadLeft("", lineLength, billItem.SeparatorChar);
                            }
                            // amount may later be replaced by the gross price; amount2 keeps the
                            // bill's net price for computing the discount.
                            var amount = billItem.Price.GetValueOrDefault();
                            var amount2 = billItem.Price.GetValueOrDefault();
                            var unitPrice = billItem.UnitPrice.GetValueOrDefault();

                            var itemDiscountMountSum = 0m;


                            // Same discount computation as in the pre-pass, so both passes agree
                            // on each item's contribution.
                            if (Config.SendDiscountItem && billItem.DiscountItem != null)
                            {
                                if (billItem.Quantity != null && billItem.DiscountItem.discount != null && billItem.DiscountItem.dph != null
                                && billItem.Quantity > 0 && billItem.DiscountItem.discount > 0 && billItem.DiscountItem.discountCash > 0)
                                {
                                    var unitPriceDiscount = unitPrice + Round(billItem.DiscountItem.discountCash.GetValueOrDefault(), 2);
                                    var priceDiscount = unitPriceDiscount * billItem.Quantity.GetValueOrDefault();
                                    itemDiscountMountSum = Round(priceDiscount, 2) - Round(amount2, 2);

                                    if (!Config.SendDiscountItemAsText)
                                    {
                                        unitPrice = unitPriceDiscount;
                                        amount = priceDiscount;
                                    }
                                }
                            }

                            unitPrice = Round(unitPrice, 2);
                            amount = Round(amount, 2);
                            
                            // The item's VAT rate is mapped to the device's VAT ident. A missing
                            // rate falls back to the default value of the rate.
                            VatInfo vatId = GetVatId(billItem.Dph.Value.GetValueOrDefault());

                            var nameItem = billItem.Name;

                            // The goods code is either printed on its own line above the item or
                            // placed in front of the name as "code, name".
                            if (Config.PrintCodeGoods && !string.IsNullOrEmpty(billItem.Code))
                            {
                                if (Config.PrintCodeAlone)
                                {
                                    SendText(true, MessageType.Text, billItem.Code, false, billItem.CodeFontAtt);
                                }
                                else
                                {
                                    nameItem = $"{billItem.Code}, {nameItem}";
                                }
                            }

                            // Reached only when the separator line came out empty. The separation
                            // is then shown by underlining the last line of the item: the text
                            // under the item if present, otherwise the inline discount line,
                            // otherwise the item line itself.
                            if (billItem.SeparateItemFromNextItem && separatorLine.Length == 0)
                            {
                                if (!String.IsNullOrEmpty(billItem.TextUnderItem))
                                {
                                    billItem.TextUnderItemFontAtt.Underline = true;
                                }
                                else
                                if (itemDiscountMountSum > 0 && !Config.DiscountPrintAtEnd)
                                {
                                    billItem.DiscountItemFontAtt.Underline = true;
                                }
                                else
                                {
                                    billItem.FontAtt.Underline = true;
                                }
                            }

                            // Discount and surcharge items that are not coupons become value
                            // adjustments for the unit price, not sold lines.
                            if ((billItem.ItemIsDiscount || billItem.ItemIsSurcharge) && !billItem.ItemIsCoupon)
                            {
                                LowPrintRecItemAdjustment(billItem.ItemIsSurcharge ? PegasAdjustmentType.SurchargeValue : PegasAdjustmentType.DiscountValue, nameItem, unitPrice, vatId.Ident, fontAtt: billItem.FontAtt, isRefund: needCashComplete);
                            }
                            else
                            {
                                // The refund flag and the receipt type go with every item, so the
                                // device treats each line as part of a sale or a refund.
                                LowPrintRecItem(needCashComplete, nameItem, amount, billItem.Quantity.GetValueOrDefault(), vatId.Ident, unitPrice, billItem.UnitText, fontAtt: billItem.FontAtt, billItem: billItem,
                                    bill.BillType == BillType.Invoice ? FiscalReceiptType.Invoice : FiscalReceiptType.Normal);

                                if (itemDiscountMountSum > 0)
                                {

                                    // In gross mode the discount is a fiscal adjustment with its
                                    // own VAT ident, so it lowers the device's total.
                                    if (!Config.SendDiscountItemAsText)
                                    {
                                        string itemDiscountText = $"   Zľava  " +
                                                $"{(!Config.DiscountShowPercentage ? "" : $" {(billItem.DiscountItem.discount ?? 0).ToString("0.00")}%")}";

                                        // Together with adding amount below, this leaves the
                                        // item's net price in the total.
                                        amountTotal -= itemDiscountMountSum;

                                        // DiscountPrintAtEnd chooses between printing the discount
                                        // under its item and collecting it for the end of the
                                        // receipt.
                                        if (!Config.DiscountPrintAtEnd)
                                        {
                                            //vypis zlavy priamo pod vypisom polozky
                                            LowPrintRecItemAdjustment(
                                                PegasAdjustmentType.DiscountValue,
                                                itemDiscountText,
                                                itemDiscountMountSum,
                                                GetVatId(billItem.DiscountItem.dph.Value.GetValueOrDefault()).Ident,
                                                fontAtt: billItem.DiscountItemFontAtt,
                                                isRefund: needCashComplete
                                            );
                                        }
                                        else
                                        {
                                            // Deferred discounts are merged by VAT ident. Two
                                            // items at the same rate with discounts of 1.00 and
                                            // 0.50 give one entry of 1.50.
                                            var disCDph = GetVatId(billItem.DiscountItem.dph.Value.GetValueOrDefault());
                                            var discountFee = discountFees.Where((x) => x.DiscountDph.Ident == disCDph.Ident).FirstOrDefault();
                                            if (discountFee == null)
                                            {
                                                discountFee = new PegasDiscountItem()
                                                {
                                                    DiscountDph = disCDph,
                                                };
                                                discountFees.Add(discountFee);
                                            }
                                            discountFee.DiscountCash += itemDiscountMountSum;
                                        }

                                    }
                                    else
                                    {
                                        // In text mode the discount is only an informational line.
                                        // The item was already sent at its net price, so the total
                                        // is not changed here.
                                        string itemDiscountText =
                                            $"{(string.IsNullOrEmpty(Config.DiscountText) ? "   Aplikovaná zľava" : Config.DiscountText)}" +
                                            $"{(!Config.DiscountShowPercentage ? "" : $" {(billItem.DiscountItem.discount ?? 0).ToString("0.00")}%")}";

                                        // The absolute value is printed, so the text line never
                                        // shows a minus sign.
                                        itemDiscountText += $" {(Math.Abs(itemDiscountMountSum).ToString("   #########0.00"))}";

                                        if (!Config.DiscountPrintAtEnd)
                                        {
                                            SendText(true, MessageType.Text, itemDiscountText, false, billItem.DiscountItemFontAtt);
                                        }
                                        else
                                        {
                                            // Text-mode deferred discounts are all summed into the
                                            // first entry, because a text line needs no VAT split.
                                            var firstDiscountItem = discountFees.FirstOrDefault();
                                            if (firstDiscountItem == null)
                                            {
                                                firstDiscountItem = new PegasDiscountItem() { };
                                                discountFees.Add(firstDiscountItem);
                                            }
                                            firstDiscountItem.DiscountCash += itemDiscountMountSum;
                                        }
                                    }
                                }
                            }
                            // These are sent for every item. Empty text, a null barcode or an
                            // empty separator are passed on as they are.
                            SendText(true, MessageType.Text, billItem.TextUnderItem, false, billItem.TextUnderItemFontAtt);

                            SendBarCode(billItem.BarCode, false);

                            SendText(true, MessageType.Text, separatorLine, false, fontAtt);

                            // In gross mode this adds the gross amount after the discount was
                            // subtracted; in text mode it adds the net price.
                            amountTotal += amount;
                        }
                    }

                    // The deferred discounts are printed after a dotted line, once all items are
                    // done.
                    if (discountFees != null && discountFees.Count > 0)
                    {
                        //vypis zlavy za blok znak dotline
                        SendText(true, MessageType.DotLine, "", true);

                        // The net total plus all deferred discounts gives the gross base for the
                        // percentage.
                        var _amountTotalFee = amountTotal + discountFees.Sum(x => x.DiscountCash);
                        foreach (var discountFee in discountFees)
                        {
                            // Example: net 90.00 plus discounts of 10.00 gives a base of 100.00,
                            // so 10.00 / 1.00 = 10.00%.
                            var _discountPr = discountFee.DiscountCash / (_amountTotalFee / 100);
                            if (!Config.SendDiscountItemAsText)
                            {
                                string itemDiscountText = $"   Zľava  " +
                                    $"{(Config.DiscountShowPercentage ? $" {_discountPr.ToString("0.00")}%" : "")}";

                                LowPrintRecItemAdjustment(PegasAdjustmentType.DiscountValue, itemDiscountText, discountFee.DiscountCash, discountFee.DiscountDph.Ident, fontAtt: bill.EndDiscountFontAtt, isRefund: needCashComplete);
                            }
                            else
                            {
                                string itemDiscountText =
                                    $"{(string.IsNullOrEmpty(Config.DiscountText) ? "Aplikovaná zľava" : Config.DiscountText)}" +
                                    $"{(Config.DiscountShowPercentage ? $" {_discountPr.ToString("0.00")}%" : "")}";

                                itemDiscountText += $" {(Math.Abs(discountFee.DiscountCash).ToString("   #########0.00"))}";

                                SendText(true, MessageType.Text, itemDiscountText, false, bill.EndDiscountFontAtt);
                            }
                        }
                    }

                    ShowProgressMethod(progress: 76);
                    ResetFontAttribute();
                    // Returned coupons print after items and discounts, each as quantity 1 at its
                    // rounded price. That price is added to the total that payments must cover.
                    if (hasReturnedCoupons)
                    {
                        var coupons = bill.BillItems.Where(x => x.ItemIsCoupon && x.Quantity < 0).ToList();
                        foreach (var coupon in coupons)
                        {
                            LowPrintRecCoupon(coupon.Name, 1m, GetVatId(coupon.Dph.Value.GetValueOrDefault()).Ident, Round(coupon.Price.GetValueOrDefault(), 2), coupon.CouponNo);
                            amountTotal += Round(coupon.Price.GetValueOrDefault(), 2);
                        }
                    }

                    #region Payments

                    try
                    {
                        // The longer timeout covers the payment commands, which may complete the
                        // fiscal receipt on the device.
                        SetReadTimeout(timeoutRead: ReadTimeoutForPrint + ReadTimeoutPerItem * countOfBillItems);


                        decimal paiments = 0;

                        // The rounding amount is counted as an offset to what payments must cover.
                        // Its sign is flipped for refunds, matching the flip of the total below.
                        paiments -= needCashComplete ? -(bill.RoundingTotal?.PaymentValue ?? 0) : (bill.RoundingTotal?.PaymentValue ?? 0);
                        // From here on the total is compared as a positive figure for refunds, so
                        // the same loop and checks serve sales and refunds.
                        amountTotal = needCashComplete ? -amountTotal : amountTotal;
                        // Overpaid, zero and Return payments are left out, as are payments whose
                        // medium has no configuration. Cash is sorted last, so non-cash media are
                        // applied first.
                        foreach (var payment in bill.Payments
                            .Where(x => x.MediumOfPayment != MediumOfPayment.Overpaid && x.PaymentValue != 0 && x.MediumOfPayment != MediumOfPayment.Return)
                            .Select(x => new { Payment = x, Config = PaymentConfiguration.Where(p => p.MediumTye == x.MediumOfPayment).FirstOrDefault() })
                            .Where(x => x.Config != null)
                            .OrderBy(x => x.Payment.MediumOfPayment == MediumOfPayment.Cash ? 1 : 0)
                            )
                        {
                            // Stops once the payments cover the total. Example: total 20.00, card
                            // 15.00 and cash 10.00 prints the card first, then cash, which reaches
                            // 25.00.
                            if (paiments >= amountTotal)
                                break;
                            var payValue = needCashComplete ? -payment.Payment.PaymentValue : payment.Payment.PaymentValue;
                            LowPrintRecTotal(amountTotal, payValue, string.IsNullOrEmpty(payment.Payment.Text) ? payment.Config.Name : payment.Payment.Text, payment.Config.PaymentNo);
                            paiments += payValue;
                        }
                        ShowProgressMethod(progress: 77);
                        // If the payments fall short, the rest is sent as cash. A zero total with
                        // no payment also sends cash, so the receipt still gets a payment line,
                        // except when returned coupons were printed.
                        if ((amountTotal > 0 && paiments < amountTotal) ||
                                    (amountTotal < 0 && paiments > amountTotal) ||
                                    (amountTotal == 0 && paiments == 0 && !hasReturnedCoupons)
                            )
                        {
                            decimal overPay = 0;
                            if (amountTotal > 0 && paiments < amountTotal)
                            {
                                overPay = amountTotal - paiments;
                            }
                            // Example: a total of 20.00 with only 15.00 on card sends 5.00 in
                            // cash. In the other cases cash is sent with 0.
                            LowPrintRecTotal(amountTotal, overPay, CashPayment.Name, CashPayment.PaymentNo);
                        }
                        ShowProgressMethod(progress: 77);
                    }
                    finally
                    {
                        SetReadTimeout(timeoutRead: ReadTimeout);
                    }

                    #endregion Payments

                    // The bill's own barcode comes after the payments and before any trailing
                    // text.
                    if (bill.BarCode != null)
                        SendBarCode(bill.BarCode, false);

                    ShowProgressMethod(progress: 76);

                    #region Bill copy if need

                    Exception createBillException = null;

                    // Only bills containing a FinishPayment marker have trailing lines.
                    if (bill.BillItems.Any(x =>x.ItemType == ItemType.FinishPayment))
                    {
                        ShowProgressMethod(progress: 80);

                        // SkipWhile starts at the marker itself, and the check below leaves the
                        // marker out, so only the lines after it are printed, as plain non-fiscal
                        // text.
                        foreach (var billItem in bill.BillItems.SkipWhile(x => x.ItemType != ItemType.FinishPayment))
                        {
                            countOfBillItems++;
                            ShowProgressMethod(progress: 80 + (int)((decimal)countOfBillItems / (decimal)bill.BillItems.Count * 10));
                            if (billItem.ItemType != ItemType.FinishPayment)
                            {
                                SendBillTextItem(bill, billItem, false);
                            }
                        }
                    }

                    #endregion

                    ShowProgressMethod(progress: 91);

                    DocInfo lastBill = null;
                    try
                    {
                        // After the receipt closes, the last document is read back to get its
                        // number, date and eKasa identifiers.
                        LowEndReceipt(config.TrailerBitmapId, hasBannerLines, hasFooterLines);
                        lastBill = LowGetLastBill();
                    }
                    catch (CommunicationException ex)
                    {
                        // For error code 41 the open paragon is cancelled and its data is looked
                        // up by the bill's Guid. Any other failure leaves lastBill null and is
                        // rethrown.
                        if (ex.ErrorCode == 41)
                        {
                            LowCancelParagon(null);

                            lastBill = LowGetParagonData(bill.Guid);

                        }
                        // The original exception is rethrown only when no document data could be
                        // recovered.
                        if (lastBill == null)
                            throw;
                    }

                    ShowProgressMethod(progress: 97);

                    // These values come from the device document, not from the bill.
                    bill.NewBillNo = lastBill.No;
                    bill.NewBillSaleDate = lastBill.Day;

                    #region Get some fee: IFI, BillNo, etc

                    // The answer reports success with the device's bill number and sale time. It
                    // is added to the bill's answer collection below.
                    Answer answer = new Answer()
                    {
                        BillNo = bill.NewBillNo,
                        IsError = false,
                        Command = Command.GetStatusFee,
                        DeviceIsReady = true,
                        EventType = TraceEventType.Information,
                        EventTypeApp = TraceEventType.Information,
                        ServerIsOn = true,
                        Time = bill.NewBillSaleDate
                    };

                    if (createBillException != null)
                    {
                        answer = new Answer()
                        {
                            BillNo = bill.NewBillNo,
                            Message = createBillException.Message,
                            IsError = true,
                            Command = Command.GetStatusFee,
                            DeviceIsReady = true,
                            EventType = TraceEventType.Warning,
                            EventTypeApp = TraceEventType.Warning,
                            ServerIsOn = true,
                            Time = bill.NewBillSaleDate
                        };

                    }

                    // A pending informational reply from the device replaces the event type and
                    // message once, then it is cleared so it cannot attach to a later bill.
                    if (answer.EventType == TraceEventType.Information && infoOdpoved != null)
                    {
                        answer.EventType = infoOdpoved.EventType;
                        answer.EventTypeApp = answer.EventType;
                        answer.Message = infoOdpoved.Message;
                        infoOdpoved = null;
                    }

                    // The collection is created on demand, so existing answers on the bill are
                    // kept.
                    if (bill.ReturnedAnswerCollection == null)
                    {
                        bill.ReturnedAnswerCollection = new AnswerCollection();
                    }
                    bill.ReturnedAnswerCollection.Add(answer);
                    // eKasa data is updated when the device returned either identifier. An OKP
                    // without a UID is downgraded to a warning that the document was not sent.
                    if (lastBill.UID != null || lastBill.OKP != null)
                    {
                        if (lastBill.UID == null)
                        {
                            answer.EventType = TraceEventType.Warning;
                            answer.Message += PegasResources.EKasa_DocumentNotSent;
                        }
                        // Existing eKasa data is extended with UID, OKP and the message. The
                        // status is 1 for an error answer and 0 otherwise.
                        bill.EKasaData = (bill.EKasaData ?? EKasaData.Empty).With(
                            lastBill.UID,
                            lastBill.OKP,
                            answer.Message,
                            answer.EventType == TraceEventType.Error ? (int?)1 : 0
                        );
                        answer.EventTypeApp = answer.EventType;
                    }

                    // When an invoice requests no copies, the configured number of automatic paper
                    // copies is used instead.
                    var copies = bill.CountOfCopies ?? 0;
                    if (copies < 1 && bill.BillType == BillType.Invoice && config.AutoInvoicePaperCopy > 0)
                    {
                        copies = config.AutoInvoicePaperCopy;
                    }
                    for (int c = 0; c < copies; c++)
                    {
                        LowPrintDuplicate();
                    }

                    #endregion

                }

                // Statistics are logged only after a successful print, in both the fiscal and the
                // non-fiscal path.
                GlobalSarah.LogStat(bill);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the rethrow above, so the device connection never
                // stays open after this method.
                Disconnect();
            }

        }

        /// <summary>
        /// Queues extra header or footer text as one packet of fixed-width slots. Each slot is one
        /// character wider than the line length of the item's font, and line breaks become padding,
        /// not characters.
        /// </summary>
        private void SentAdditionalText(CommandCode commandCode, List<TextItem> testLines)
        {
            string textSent = String.Empty;

            foreach (var item in testLines)
            {
                // The slot width depends on the font of each item, so double-width and normal
                // lines get different widths.
                var lenItem = GetLineLength(item.TextFontAtt, true) + 1;

                var lines2 = new List<string>();

                foreach (var line in ConvertToFMChar(item.Text).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    var lineOut = line;
                    // Lines longer than a slot are cut into full slots. With a width of 5,
                    // "abcdefg" becomes "abcde" and then "fg" padded to "fg   ".
                    while (true)
                    {
                        if (lineOut.Length <= lenItem)
                            break;
                        lines2.Add(lineOut.Substring(0, lenItem));
                        lineOut = lineOut.Substring(lenItem);
                    }
                    // The last piece is always padded to the full width, so an empty line becomes
                    // a slot of spaces.
                    lines2.Add(lineOut.PadRight(lenItem, ' '));
                }
                textSent += String.Join("", lines2);
            }
            // Any remaining CR or LF is removed, so only the fixed-width slots reach the device.
            LowAddSendPacket(commandCode,
                textSent.Replace("\r", "\n").Replace("\n", "")
            );
        }


        /// <summary>
        /// Formats a single bill item with the format settings for the given mode and sends each
        /// resulting line. It also changes the item's SeparatorChar.
        /// </summary>
        private void SendBillTextItem(Bill bill, BillItem item, bool isFiscalMode)
        {
            // A separating item without its own character gets a dash. This also makes the
            // dash-line check below apply to it.
            if (item.SeparateItemFromNextItem && string.IsNullOrEmpty(item.SeparatorChar))
            {
                item.SeparatorChar = "-";
            }
            var list = new List<BillItem>();
            list.Add(item);
            var newBillItems = Bill.ToStringList(list, GetFormatSetting(isFiscalMode));
            foreach (var newBillItem in newBillItems)
            {
                MessageType messageType = MessageType.Text;
                // A pure dash delimiter with no name, code or text under it is sent as the
                // device's dash line, not as a line of dash characters.
                if (item.SeparatorChar == "-"
                    && item.ItemType == ItemType.Delimiter
                    && string.IsNullOrEmpty(item.Name)
                    && string.IsNullOrEmpty(item.Code)
                    && string.IsNullOrEmpty(item.TextUnderItem)
                ) {
                    messageType = MessageType.DashLine;
                    
                }
                SendText(isFiscalMode, messageType, newBillItem.Text, true, newBillItem.TextFontAtt);
            }
        }

        private void SendBarCode(BarCode barCode, bool nonFiscal)
        {
        }

        #endregion IOutputDriver Members

        #region ITerminal


        /// <summary>
        /// Prints a non-fiscal sample sheet of the font attributes. Each line is numbered with
        /// FontAttDefNo, so a user can pick a font number from the printout.
        /// </summary>
        public void PrintTextFormats()
        {
            Connect();

            try
            {
                LowClearSendPacket();
                LowBeginReceipt(FiscalReceiptType.NonFiscalEmptySmart, 0);
                ResetFontAttribute();


                SendText(false, MessageType.Text, $"Vzorkovník formátovania písma", true);
                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);

                var list = new List<FontAttribute>() {
                        new FontAttribute(){
                            Bold = false, Underline = false,
                        },
                        new FontAttribute(){
                            Bold = true, Underline = false,
                        },
                        new FontAttribute(){
                            Bold = false, Underline = true,
                        },
                        new FontAttribute(){
                            Bold = true, Underline = true,
                        },
                    };

                // The doubled variants are added to a copy because adding to a list while
                // enumerating it throws.
                var newList = list.ToList();

                foreach (var item in list)
                {
                    // Each base combination is rebuilt from its integer form with double width
                    // added. This gives eight sample lines: four normal and four double-width.
                    var fontAtt = new FontAttribute((int)item)
                    {
                        DoubleWidth = true
                    };
                    newList.Add(fontAtt);
                }


                foreach (var FontAttribute in newList)
                {
                    SendText(false, MessageType.Text, FontAttribute.FontAttDefNo.ToString() + ". Nefiskálny doklad", true, FontAttribute);
                }

                ResetFontAttribute();

                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text,
                    $"Z predlohy si vyberte číslo písma,\r\nktorým chcete formátovať text\r\n" +
                    $"\r\nPozor, dvojitú šírku textu nie je možné použiť úplne pre všetky tlačené texty.", true);


                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);
                SendText(false, MessageType.Text, "", true);

                try
                {
                    // The timeout is sized as if for 30 items, enough for the sample sheet, and
                    // the default is restored in finally.
                    this.SetReadTimeout(timeoutRead: ReadTimeoutForPrint + ReadTimeoutPerItem * 30);
                    LowEndReceipt(0, false, false);
                }
                finally
                {
                    this.SetReadTimeout(timeoutRead: ReadTimeout);
                }
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Passing null to SetFontAttribute resets the font, so later lines do not inherit bold,
        /// underline or width from earlier ones.
        /// </summary>
        private void ResetFontAttribute()
        {
            SetFontAttribute(null);
        }

        public void SetFontAttribute(FontAttribute fontAttribute)
        {
        }

        #endregion ITerminal
    }
}
