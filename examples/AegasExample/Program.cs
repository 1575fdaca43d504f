// The host's part for the Aegas (Pegas) driver: the core creates the device from its config through the
// plug-in events, the host hands it the device transport (here the PegasDevice stand-in) and runs jobs.
using System.Text;
using Galviren;
using Galviren.Devices.Aegas;
using PegasDevice;
using Sarah;

// Makes code pages beyond the built-in Unicode and ASCII encodings available through
// Encoding.GetEncoding.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Factory.Init();

// The cast expects the config created for DeviceType.Aegas to be a ConfigAegas; any other type
// throws InvalidCastException here, before any job runs.
var config = (ConfigAegas)GlobalSarah.SarahEvents.OnInitializeDeviceConfig(DeviceType.Aegas);
config.DeviceMode = PegasDeviceMode.eKasaAndPayTerminal;
config.PrinterType = AegasPrinterType.Pegassino;
// The code "bill1" ties the jobs to this device, because Run gives every job that DeviceCode.
var configDevice = new ConfigDevice { DeviceType = DeviceType.Aegas, Codes = { "bill1" }, ConfigDeviceInternal = config };
var driver = (Aegas)GlobalSarah.SarahEvents.OnInitDevice(configDevice);
var pegas = new PegasEKasaDevice();
driver.SetCommServiceDriver(pegas);
GlobalSarah.OutputDevices.Add(new OutputDevice(configDevice, driver));

// Items total 3.60 + 0.40 = 4.00, and the payments cover it exactly with 1.00 cash and 3.00 card;
// each Price is Quantity × UnitPrice, for example 2 × 1.80 = 3.60.
var bill = new Bill
{
    Guid = Guid.NewGuid().ToString(),
    DocumentName = "Pokladničný doklad",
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
// The describe lambda reads bill.EKasaData only after the job, so it prints whatever UID and OKP
// the bill holds at that point.
Run("Fiscal bill", new JobData { Command = Command.PrintBill, Bill = bill },
    a => $"bill No {a.BillNo}, UID {bill.EKasaData.UID}, OKP {bill.EKasaData.OKP}");
Run("Card payment", new JobData { Command = Command.Pay, PayData = new PayData { PayMode = PayMode.Payment, suma = 3.00m, referencia = "1" } },
    a => $"{a.PayData.odpoved}, card {a.PayData.karta_cislo} {a.PayData.karta_znacka}, auth code {a.PayData.autorizacny_kod}, id {a.PayData.uid}");
Run("X report", new JobData { Command = Command.PayDayReport, OnlySubTotal = true }, a => $"report printed {a.DayReport.ReportPrinted}");
Run("Open drawer", new JobData { Command = Command.OpenDrawer }, a => $"drawer opened {pegas.DrawerOpened}x");

Console.WriteLine();
Console.WriteLine("Printed by the device:");
foreach (var slip in pegas.Slips)
    Console.WriteLine(slip + "\n" + new string('=', 42));

static void Run(string name, JobData job, Func<Answer, string> describe)
{
    job.DeviceCode = "bill1";
    try
    {
        // Only the last answer of the sequence is reported. An empty sequence makes Last throw,
        // and that exception, like one from the job or from describe, is printed under the job's
        // name, so the remaining jobs still run.
        var answer = POSServerBase.JobExecute(job, null, false).Last();
        Console.WriteLine($"{name}: {(answer.IsError ? "error " + answer.Message : "ok")}; {describe(answer)}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{name}: {ex.Message}");
    }
}
