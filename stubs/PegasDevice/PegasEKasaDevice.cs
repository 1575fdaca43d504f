// Stands in for the Pegas eKasa and card-terminal device: the service the Pegas app on the POS terminal hands
// to the Aegas driver as ICommServiceDriverAegas. A plain device: it keeps the open receipt, the documents and
// the card transactions, parses each script line "code;param;..." and answers one "code/text" line per
// command ("00/OK", a read's data after "00/", a device error code when a command is out of place, "-1/..." for
// the lines after an error), card reads as "name:value" lines before "00/OK".
using System.Globalization;
using System.Text.RegularExpressions;
using Galviren.Devices.Aegas;

namespace PegasDevice;

public class PegasEKasaDevice : ICommServiceDriverAegas
{
    // Command numbers (the driver's CommandCode values).
    private const int Begin = 0x20, End = 0x22, ItemSale = 0x24, ItemNegative = 0x2d, ItemReturn = 40, Coupon = 0xc0,
        Discount = 0x34, SubTotalDiscount = 0x35, FiscalText = 0x31, FreeText = 50, Payment = 0x30, Destroy = 0x2b,
        Repeat = 0x2a, GetLast = 0x93, GetByTransaction = 170, GetVariable = 0x92, Drawer = 0x53, Header = 0xc1,
        Footer = 0xc2, TransactionId = 220, CardLineCheckSilent = 0x57, CardLineCheck = 0x58, CardPayment = 0x59,
        CardRefund = 0x5a, CardReversal = 0x5b, CardInfo = 0x5c, CardPrintCustomer = 0x62, CardPrintMerchant = 0x63,
        CardPrintLastCustomer = 100, CardPrintLastMerchant = 0x65, CardReportX = 0x66, CardReportZ = 0x67, SetLocation = 0xcc;

    // Receipt data that only needs an open receipt: original document, e-mail, customer ID, invoice number, seller ID, 0 % VAT reason.
    private static readonly int[] ReceiptData = { 0xcd, 0xa7, 0xcb, 0xc9, 150, 158 };

    private static readonly Dictionary<string, decimal> Vat = new() { ["A"] = 23, ["B"] = 19, ["C"] = 5, ["D"] = 0, ["X"] = 0 };

    private readonly object sync = new();
    private Receipt receipt;
    private readonly Dictionary<string, Transaction> transactions = new();
    private Transaction lastTransaction;
    private int dayNo = 1;

    /// <summary>Printed slips, each as its text lines joined by '\n'.</summary>
    public List<string> Slips { get; } = new();

    public List<Document> Documents { get; } = new();

    public int DrawerOpened { get; private set; }

    /// <summary>Card payments above this amount are declined.</summary>
    public decimal CardLimit { get; set; } = 1000m;

    public string TerminalId { get; set; } = "PEG00001";

    /// <summary>The register's location as the last setLocation gave it: "type;field;field;...".</summary>
    public string Location { get; private set; }

    public bool Connected { get; private set; }

    public void InitBindding()
    {
    }

    public bool Connect() => Connected = true;

    public bool Disconnect() => !(Connected = false);

    public void Dispose() => Connected = false;

    public string ScriptExecute(string script)
    {
        lock (sync)
        {
            var answers = new List<string>();
            var failed = false;
            foreach (var line in script.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var answer = failed ? "-1/Príkaz nebol spracovaný" : Execute(line);
                failed |= !answer.StartsWith("00/") && !answer.Contains("\r\n00/");
                answers.Add(answer);
            }
            return string.Join("\r\n", answers);
        }
    }

    private string Execute(string line)
    {
        var fields = line.Split(';');
        var p = fields.Skip(1).Select(e => Regex.Replace(e, "~([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())).ToArray();
        string P(int i) => i < p.Length ? p[i] : "";
        decimal D(int i) => decimal.TryParse(P(i), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
        var fiscal = receipt?.Fiscal == true;

        var code = int.Parse(fields[0]);
        switch (code)
        {
            case Begin:
                if (receipt != null) return Error(52);
                receipt = new Receipt { Fiscal = P(1) is not ("2" or "3" or "6") };
                return Ok;
            case TransactionId:
                if (receipt == null) return Error(52);
                if (Documents.Any(d => d.TransactionId == P(0))) return Error(41);
                receipt.TransactionId = P(0);
                return Ok;
            case var c when ReceiptData.Contains(c):
                return receipt == null ? Error(52) : Ok;
            case Header:
            case Footer:
                return Ok;
            case ItemSale:
            case ItemNegative:
            case ItemReturn:
                if (!fiscal) return Error(52);
                if (!Vat.ContainsKey(P(3))) return Error(54);
                var price = (code == ItemSale ? 1 : -1) * D(2);
                receipt.Total += price;
                receipt.Lines.Add($"{P(1)}  {P(4)} x {P(5)} {P(6)}  {price:0.00} {P(3)}");
                return Ok;
            case Coupon:
                if (!fiscal) return Error(52);
                if (!Vat.ContainsKey(P(2))) return Error(54);
                receipt.Total -= D(3);
                receipt.Lines.Add($"{P(0)} {P(4)}  {-D(3):0.00} {P(2)}");
                return Ok;
            case Discount:
            case SubTotalDiscount:
                if (!fiscal) return Error(52);
                var adjustment = P(2) switch { "0" => -D(3), "2" => -Math.Round(receipt.Total * D(3) / 100, 2), _ => D(3) };
                receipt.Total += adjustment;
                receipt.Lines.Add($"{P(1)}  {adjustment:0.00} {P(4)}");
                return Ok;
            case FiscalText:
            case FreeText:
                if (receipt == null) return Error(52);
                receipt.Lines.Add(P(1));
                return Ok;
            case Payment:
                if (!fiscal) return Error(52);
                receipt.Lines.Add($"{P(5)}  {D(3):0.00}");
                return Ok;
            case End:
                return Close();
            case Destroy:
                receipt = null;
                return Ok;
            case Repeat:
                var last = Documents.LastOrDefault();
                if (last == null || receipt != null) return Error(52);
                Print(new[] { "KÓPIA" }.Concat(last.Lines));
                return Ok;
            case GetLast:
                return Documents.Count == 0 ? Error(96) : "00/" + Documents[^1];
            case GetByTransaction:
                var document = Documents.FirstOrDefault(d => d.TransactionId == P(0));
                return document == null ? Error(96) : "00/" + document;
            case GetVariable:
                return Variable(P(0));
            case SetLocation:
                if (receipt != null) return Error(52);
                Location = string.Join(";", p);
                return Ok;
            case Drawer:
                if (receipt != null) return Error(52);
                DrawerOpened++;
                return Ok;
            case CardLineCheckSilent:
                return Ok;
            case CardLineCheck:
                Print(new[] { "TEST LINKY", $"TID: {TerminalId}", "Spojenie s bankou OK" });
                return Ok;
            case CardPayment:
            case CardRefund:
                if (transactions.ContainsKey(P(2))) return Error(41);
                var refund = code == CardRefund;
                // Approval here depends only on CardLimit, and refunds are always approved. A real
                // terminal gets its answer from the card issuer.
                var transaction = new Transaction(P(2), refund ? "REFUND" : "SALE", D(0), P(1), refund || D(0) <= CardLimit, transactions.Count + 1);
                transactions[transaction.Id] = lastTransaction = transaction;
                return Ok;
            case CardReversal:
                if (!transactions.TryGetValue(P(0), out var sale)) return Error(96);
                if (sale.Operation != "SALE" || !sale.Approved) return Error(52);
                sale.Operation = "VOID";
                lastTransaction = sale;
                return Ok;
            case CardInfo:
                return transactions.TryGetValue(P(0), out var info) ? string.Join("\r\n", info.Lines(TerminalId)) + "\r\n" + Ok : Error(96);
            case CardPrintCustomer:
            case CardPrintMerchant:
                if (!transactions.TryGetValue(P(0), out var printed)) return Error(96);
                Print(printed.Slip(TerminalId, code == CardPrintCustomer));
                return Ok;
            case CardPrintLastCustomer:
            case CardPrintLastMerchant:
                if (lastTransaction == null) return Error(52);
                Print(new[] { "KÓPIA" }.Concat(lastTransaction.Slip(TerminalId, code == CardPrintLastCustomer)));
                return Ok;
            case CardReportX:
            case CardReportZ:
                var approved = transactions.Values.Where(t => t.Approved).ToList();
                var z = code == CardReportZ;
                Print(new[] { z ? $"Z REPORT {dayNo}" : "X REPORT", $"TID: {TerminalId}", $"Transakcie: {approved.Count}",
                    $"Spolu: {approved.Sum(t => t.Operation == "SALE" ? t.Amount : t.Operation == "REFUND" ? -t.Amount : 0):0.00} EUR" });
                if (z)
                {
                    transactions.Clear();
                    dayNo++;
                }
                return Ok;
            default:
                return Error(52);
        }
    }

    private const string Ok = "00/OK";

    private static string Error(int code) => code switch
    {
        41 => "41/Duplicitná hodnota",
        54 => "54/Nesprávna DPH",
        96 => "96/Neexistujúci UUID",
        _ => $"{code}/Nepovolený príkaz"
    };

    private string Variable(string name) => name switch
    {
        "FW" => "00/FW;129;25.2;1;Pegas eKasa",
        "VAT" => "00/VAT;" + string.Join(";", Vat.Where(v => v.Key != "X").Select(v => $"{v.Key};{v.Value};{(v.Value == 0 ? 1 : v.Value > 20 ? 2 : 3)}")),
        "PAY" => "00/PAY;1;Hotovosť;0;1;2;Platobná karta;0;0;3;Stravenky;0;0",
        "ST" => "00/ST;0;0;129",
        "DT" => "00/DT;" + DateTime.Now.ToString("ddMMyyyyHHmmss"),
        "B51" => "00/B51;0;0;0",
        _ => Error(96)
    };

    private string Close()
    {
        if (receipt == null) return Error(52);
        var lines = receipt.Lines;
        if (receipt.Fiscal)
        {
            var document = new Document
            {
                No = Documents.Count + 1,
                DayNo = dayNo,
                Date = DateTime.Now,
                Uid = "O-" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
                Okp = string.Join("-", Enumerable.Range(0, 5).Select(_ => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant())),
                TransactionId = receipt.TransactionId,
                Lines = lines
            };
            lines.Add($"SPOLU  {receipt.Total:0.00} EUR");
            lines.Add($"Doklad č. {document.No}  UID: {document.Uid}");
            lines.Add($"OKP: {document.Okp}");
            Documents.Add(document);
        }
        Print(lines);
        receipt = null;
        return Ok;
    }

    private void Print(IEnumerable<string> lines)
    {
        Slips.Add(string.Join("\n", lines.Select(l => new string(Regex.Replace(l, "~1B~21~[0-9A-F]{2}", "").Where(ch => ch >= ' ').ToArray()))));
    }

    private class Receipt
    {
        public bool Fiscal;
        public string TransactionId;
        public decimal Total;
        public List<string> Lines = new();
    }

    public class Document
    {
        public int No { get; set; }
        public int DayNo { get; set; }
        public DateTime Date { get; set; }
        public string Uid { get; set; }
        public string Okp { get; set; }
        public string TransactionId { get; set; }
        public List<string> Lines { get; set; }

        public override string ToString() => $"{No};{DayNo};{Date:ddMMyyyyHHmmss};{Okp};{Uid}";
    }

    private class Transaction(string id, string operation, decimal amount, string reference, bool approved, int number)
    {
        public string Id => id;
        public string Operation { get; set; } = operation;
        public decimal Amount => amount;
        public bool Approved => approved;
        private readonly DateTime time = DateTime.Now;
        private string Auth => approved ? (100000 + number * 7919 % 900000).ToString() : "";
        private string Result => approved ? (Operation == "VOID" ? "VOID" : "APPROVED") : "DECLINED";

        public IEnumerable<string> Lines(string terminalId)
        {
            var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
            // The card number, scheme, entry type and AID are fixed here. A real terminal reports
            // the card that was presented.
            return new[]
            {
                $"TR:{(approved ? 0 : 1)}", $"TM:{(approved ? "Approved" : "Declined: insufficient funds")}", $"OP:{Operation}",
                $"t:{time:dd.MM.yy HH:mm:ss}", $"TID:{terminalId}", $"TranID:{id}", $"C:{amountText}", "Tip:0.00",
                $"S:{reference}", $"A:{Auth}", $"RC:{(approved ? "00" : "51")}", "B:************4242", "b:VISA",
                "CT:Contactless", "AID:A0000000031010", "OFF:false", "Mena:EUR"
            }.Concat(Slip(terminalId, true).Select(l => "TextZ:" + l)).Concat(Slip(terminalId, false).Select(l => "TextP:" + l));
        }

        public IEnumerable<string> Slip(string terminalId, bool customer) => new[]
        {
            $"~1B~21~30{Result}~1B~21~00", "----", $"TID: {terminalId}", $"{Operation} {amount:0.00} EUR", "Karta: ****4242 VISA",
            $"Kód schválenia: {Auth}", $"{time:dd.MM.yyyy HH:mm:ss}", "----", customer ? "Kópia pre zákazníka" : "Kópia pre obchodníka"
        };
    }
}
