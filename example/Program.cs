// Does the engine's part: makes the plug-in with the terminal's accessory management and runs the
// job named by the arguments through IEFT. The terminal's host and port come from the settings
// TERMINAL_HOST and TERMINAL_PORT.
using System;
using System.Globalization;
using System.Threading.Tasks;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Valitor.Switch;

string host = Environment.GetEnvironmentVariable("TERMINAL_HOST") ?? "127.0.0.1";
int port = int.Parse(Environment.GetEnvironmentVariable("TERMINAL_PORT") ?? "7100");
// With no argument the job is empty, which no case matches, so the usage text is printed and the
// exit code is 2.
string job = args.Length > 0 ? args[0] : "";

var eaManagement = new EAManagementSwitch(host, port);
// InitAsync must run before the status is read: EAManagementSwitch sets CONNECTED only there,
// after a trial TCP connection, and on a SocketException it logs a warning and keeps DISCONNECTED
// rather than throwing.
await eaManagement.InitAsync();
Console.WriteLine("Terminal " + host + ":" + port + " " + await eaManagement.GetConnectionStatusAsync());
try
{
    // Built inside the try, so when the job is other and EFT refuses OtherEAManagement, the tests
    // show an EAException with ERROR_INVALID_ARGUMENT, which the second catch prints, returning 1.
    IEFT eft = new EFT(job == "other" ? new OtherEAManagement() : eaManagement);
    switch (job)
    {
        case "purchase":
            Print(await eft.PurchaseAsync(new PurchaseRequest { TransactionId = "example", AmountBreakdown = Amount(args[1], args[2]) }));
            break;
        case "refund":
            Print(await eft.RefundAsync(new RefundRequest { TransactionId = "example", AmountBreakdown = Amount(args[1], args[2]) }));
            break;
        case "void":
            Print(await eft.VoidAsync(new VoidRequest { TransactionId = "example", EFTTransactionId = args[1], CardNumberShort = args[2], AmountBreakdown = Amount(args[3], args[4]) }));
            break;
        case "last":
            Print(await eft.GetTransactionAsync());
            break;
        case "raw":
            Console.WriteLine(await eft.GetLastRawTransactionDataAsync());
            break;
        case "batch":
            await eft.SendBatch();
            break;
        case "cancel":
            // The tests expect CancelAsync to throw EFTException with ERROR_NOT_ALLOWED, so this
            // job ends in the first catch with exit code 1.
            await eft.CancelAsync();
            break;
        case "session":
            Console.WriteLine("Start session: " + await eft.StartSessionAsync("example"));
            Console.WriteLine("Finish session: " + await eft.FinishSessionAsync());
            break;
        default:
            Console.WriteLine("Jobs: purchase AMOUNT CURRENCY | refund AMOUNT CURRENCY | void MSGID CARDSHORT AMOUNT CURRENCY | last | raw | batch | cancel | session | other");
            return 2;
    }
    return 0;
}
catch (EFTException ex)
{
    Console.WriteLine(ex.ErrorCode + ": " + ex.Message);
    return 1;
}
catch (EAException ex)
{
    Console.WriteLine(ex.ErrorCode + ": " + ex.Message);
    return 1;
}

// InvariantCulture reads "12.50" as twelve and a half on any machine culture.
static AmountBreakdown Amount(string total, string currency)
{
    return new AmountBreakdown { TotalAmount = decimal.Parse(total, CultureInfo.InvariantCulture), CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(currency) };
}

static void Print(TransactionResponse response)
{
    Console.WriteLine("Response: " + response);
    // The merchant copy prints before the customer copy, and a null receipt is skipped.
    foreach (Receipt receipt in new[] { response.MerchantReceipt, response.CustomerReceipt })
    {
        if (receipt != null)
        {
            Console.WriteLine(receipt + ":\n  " + string.Join("\n  ", receipt.Lines));
        }
    }
}

/// <summary>
/// An accessory management of another kind than the terminal's, which the plug-in refuses.
/// </summary>
class OtherEAManagement : IEAManagement
{
    public Task InitAsync() => Task.CompletedTask;
    public Task<ConnectionStatus> GetConnectionStatusAsync() => Task.FromResult(ConnectionStatus.CONNECTED);
}
