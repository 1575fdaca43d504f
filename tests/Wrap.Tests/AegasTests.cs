/*
 * Tests the Aegas driver, as the core's plug-in events create it, on a PegasEKasaDevice, checking
 * what that device records: Documents, Slips and DrawerOpened. CreateDevice asks the core for a
 * default config, sets the device mode, lets the test change the config, builds the driver from it
 * and only then attaches the device with SetCommServiceDriver. Bills come from FiscalBill. Each
 * card, report and copy test then checks the texts of the slips printed.
 */
using System.Text;
using Galviren;
using Galviren.Devices.Aegas;
using PegasDevice;
using Sarah;
using Tools;
using DeviceType = Sarah.DeviceType;

namespace Wrap.Tests;

// The Aegas (Pegas) driver, created by the core through the plug-in events, on the PegasDevice stand-in.
public class AegasTests
{
    static AegasTests()
    {
        // Makes the code-page encodings reachable through Encoding.GetEncoding, which on .NET
        // otherwise offers only a few built-in ones; being in the static constructor, it and
        // Factory.Init run once, before the first test.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Factory.Init();
    }

    /// <summary>
    /// Gives each test its own driver and device, so document numbers and slips start empty every
    /// time.
    /// </summary>
    private static (Aegas driver, PegasEKasaDevice pegas) CreateDevice(Action<ConfigAegas> setup = null)
    {
        var config = (ConfigAegas)GlobalSarah.SarahEvents.OnInitializeDeviceConfig(DeviceType.Aegas);
        // Set before setup runs, so a test's setup could still override the mode.
        config.DeviceMode = PegasDeviceMode.eKasaAndPayTerminal;
        setup?.Invoke(config);
        // The config must be complete here, since the driver is built from it.
        var driver = (Aegas)GlobalSarah.SarahEvents.OnInitDevice(new ConfigDevice { DeviceType = DeviceType.Aegas, Codes = { "bill1" }, ConfigDeviceInternal = config });
        var pegas = new PegasEKasaDevice();
        // Attached after the driver exists; everything the driver sends lands in pegas, which the
        // asserts read.
        driver.SetCommServiceDriver(pegas);
        return (driver, pegas);
    }

    /// <summary>
    /// Items total 3.60 + 0.40 = 4.00 and the payments 1.00 cash + 3.00 card = 4.00, which is the
    /// "SPOLU 4.00 EUR" the slip shows. Passing guid lets a test send the same bill twice.
    /// </summary>
    private static Bill FiscalBill(string guid = null) => new Bill
    {
        Guid = guid ?? Guid.NewGuid().ToString(),
        EKasaData = EKasaData.Empty,
        RoundingTotal = new BillPayment(),
        BillItems =
        {
            new BillItem { ItemType = ItemType.Item, Name = "Káva", Quantity = 2, UnitPrice = 1.80m, Price = 3.60m, UnitText = "ks", Dph = new VatRate { Value = 23 } },
            new BillItem { ItemType = ItemType.Item, Name = "Rožok", Quantity = 1, UnitPrice = 0.40m, Price = 0.40m, UnitText = "ks", Dph = new VatRate { Value = 5 } }
        },
        Payments =
        {
            new BillPayment { MediumOfPayment = MediumOfPayment.Cash, PaymentValue = 1.00m },
            new BillPayment { MediumOfPayment = MediumOfPayment.Card, PaymentValue = 3.00m }
        }
    };

    [Fact]
    public void FiscalBillWritesBackNumberUidAndOkp()
    {
        var (driver, pegas) = CreateDevice();
        var bill = FiscalBill();

        Assert.True(driver.SendBill(bill));

        var document = Assert.Single(pegas.Documents);
        // The first document on a new device gets number 1.
        Assert.Equal(1, bill.NewBillNo);
        Assert.Equal(document.Uid, bill.EKasaData.UID);
        Assert.Equal(document.Okp, bill.EKasaData.OKP);
        var answer = Assert.Single(bill.ReturnedAnswerCollection);
        Assert.False(answer.IsError);
        Assert.Equal(1, answer.BillNo);
        var slip = Assert.Single(pegas.Slips);
        // UnitPrice 1.80m is printed as 1.8, after quantity 2.
        Assert.Contains("Káva  2 x 1.8", slip);
        Assert.Contains("Hotovosť  1.00", slip);
        Assert.Contains("SPOLU  4.00 EUR", slip);

        // a bill without a rounding total is printed as one with none
        var unrounded = FiscalBill();
        unrounded.RoundingTotal = null;
        Assert.True(driver.SendBill(unrounded));
        // The second document on the same device gets number 2.
        Assert.Equal(2, unrounded.NewBillNo);
    }

    [Fact]
    public void BillSentAgainGetsTheDocumentTheDeviceKeptForItsGuid()
    {
        var (driver, pegas) = CreateDevice();
        var first = FiscalBill();
        driver.SendBill(first);

        var again = FiscalBill(first.Guid);
        Assert.True(driver.SendBill(again));

        // Resending a bill with the same Guid adds no second document; the driver hands back the
        // number and UID of the first.
        Assert.Single(pegas.Documents);
        Assert.Equal(first.NewBillNo, again.NewBillNo);
        Assert.Equal(first.EKasaData.UID, again.EKasaData.UID);
    }

    [Fact]
    public void NonFiscalSlipIsPrintedWithItsCopies()
    {
        var (driver, pegas) = CreateDevice();
        // CountOfCopies = 1 means the original plus one copy, hence the two slips checked below; a
        // non-fiscal bill gets number 0 and no document.
        var bill = new Bill
        {
            NonFiscal = true,
            CountOfCopies = 1,
            DocumentName = "Objednávka",
            TotalInfo = TotalDesc.Empty,
            BillItems = { new BillItem { ItemType = ItemType.NormalText, Name = "Stôl 4", NameRight = "2 x polievka" } }
        };

        Assert.True(driver.SendBill(bill));

        Assert.Equal(0, bill.NewBillNo);
        Assert.Empty(pegas.Documents);
        Assert.Equal(2, pegas.Slips.Count);
        Assert.All(pegas.Slips, s => Assert.Contains("Objednávka", s));
        // Name and NameRight share one printed line, joined by one or more spaces.
        Assert.Matches(@"Stôl 4 +2 x polievka", pegas.Slips[0]);
    }

    [Theory]
    [InlineData(12.50, true, PayResult.Succ, "APPROVED")]
    [InlineData(12.50, false, PayResult.Succ, "Approved: 107919")]
    [InlineData(2000, true, PayResult.Failed, "DECLINED")]
    public void CardPayment(double amount, bool terminalSlips, PayResult result, string slipHeadline)
    {
        // PrintDeviceOutPut switches between the two slip forms the cases expect as headlines.
        var (driver, pegas) = CreateDevice(c => c.PrintDeviceOutPut = terminalSlips);

        var payData = driver.PayExecute(new PayData { PayMode = PayMode.Payment, suma = (decimal)amount, referencia = "77" });

        Assert.Equal(result, payData.odpoved);
        Assert.Equal((decimal)amount, payData.suma);
        Assert.Equal("************4242", payData.karta_cislo);
        if (result == PayResult.Succ)
        {
            Assert.Null(payData.ErrorNo);
            Assert.NotEmpty(payData.autorizacny_kod);
        }
        else
        {
            // A declined payment sets ErrorNo to 1 and carries the device's decline text.
            Assert.Equal(1, payData.ErrorNo);
            Assert.Equal("Declined: insufficient funds", payData.ErrorMessage);
        }
        Assert.Contains(pegas.Slips, s => s.Contains(slipHeadline));
        // No unfilled format placeholder may remain in any printed slip.
        Assert.DoesNotContain(pegas.Slips, s => s.Contains("{0}"));
    }

    [Theory]
    [InlineData(PayMode.Refund, "REFUND 5.00 EUR")]
    [InlineData(PayMode.Cancel, "Storno purchase")]
    public void RefundAndCancelPrintTheCustomerSlip(PayMode mode, string customerSlip)
    {
        var (driver, pegas) = CreateDevice();
        // A cancel needs the uid of an earlier payment, so one is made first; a refund runs
        // without one.
        var uid = mode == PayMode.Cancel ? driver.PayExecute(new PayData { PayMode = PayMode.Payment, suma = 5m }).uid : null;

        var payData = driver.PayExecute(new PayData { PayMode = mode, suma = 5m, uid = uid });

        Assert.Equal(PayResult.Succ, payData.odpoved);
        Assert.Equal(5m, payData.suma);
        Assert.Contains(pegas.Slips, s => s.Contains("Kópia pre zákazníka") && s.Contains(customerSlip));
    }

    [Theory]
    [InlineData(true, "X REPORT")]
    [InlineData(false, "Z REPORT")]
    public void TerminalReport(bool onlySubTotal, string report)
    {
        var (driver, pegas) = CreateDevice();

        Assert.True(driver.PayDayReport(onlySubTotal).ReportPrinted);

        // onlySubTotal true prints the X report, false the Z report.
        Assert.StartsWith(report, Assert.Single(pegas.Slips));
    }

    [Fact]
    public void LineTest()
    {
        var (driver, pegas) = CreateDevice();

        Assert.True(driver.PayLinkTest());

        Assert.Contains("Spojenie s bankou OK", Assert.Single(pegas.Slips));
    }

    [Fact]
    public void CopyOfTheLastSlip()
    {
        var (driver, pegas) = CreateDevice();
        driver.PayExecute(new PayData { PayMode = PayMode.Payment, suma = 3m });
        // Cleared so that only the copies are counted.
        pegas.Slips.Clear();

        Assert.True(driver.PayPrintCopyLast());

        Assert.Equal(2, pegas.Slips.Count);
        Assert.All(pegas.Slips, s => Assert.StartsWith("KÓPIA", s));
        Assert.Contains("Kópia pre zákazníka", pegas.Slips[0]);
        // The customer copy is printed before the merchant copy.
        Assert.Contains("Kópia pre obchodníka", pegas.Slips[1]);
    }

    [Fact]
    public void OpenDrawer()
    {
        var (driver, pegas) = CreateDevice();

        Assert.True(driver.OpenCashDrawer());

        Assert.Equal(1, pegas.DrawerOpened);
    }

    [Fact]
    public void DeviceErrorCodeBecomesTheDriversMessage()
    {
        var (driver, pegas) = CreateDevice();
        pegas.ScriptExecute("32;0;0;0;0;1;0"); // a receipt left open on the device

        // The device's error code, 52, reaches the test in the CommunicationException along with
        // the driver's message, and no document is recorded.
        var ex = Assert.Throws<CommunicationException>(() => driver.SendBill(FiscalBill()));

        Assert.Equal(52, ex.ErrorCode);
        Assert.Equal("neznámy, alebo nepovolený príkaz v danom stave FM ", ex.Message);
        Assert.Empty(pegas.Documents);
    }
}
