// Stands in for the payment terminal (PED): a plain stand-in, not a terminal. It listens on
// 127.0.0.1 and answers the plug-in by the terminal protocol, from what it is sent. It takes ISK
// only, approves purchases and refunds up to Limit, and reads the card set in TERMINAL_CARD. State
// lives while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Plugin.Valitor.Switch.ValitorRequest;

const long Limit = 100000 * 100;
const CurrencyCode Currency = CurrencyCode.ISK;
int port = args.Length > 0 ? int.Parse(args[0]) : 7100;
string card = Environment.GetEnvironmentVariable("TERMINAL_CARD") ?? "4999990000001234";
string masked = new string('*', card.Length - 4) + card[^4..];
string scheme = card[0] == '4' ? "VISA" : card[0] == '5' ? "MASTERCARD" : "MAESTRO";
string[] kinds = { "PURCHASE", "REFUND" };

int lastId = 0;
Transaction pending = null;
var batch = new List<Transaction>();
string lastReceipt = null;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("Terminal stand-in on 127.0.0.1:" + port + ", card " + masked);
while (true)
{
    using TcpClient client = await listener.AcceptTcpClientAsync();
    NetworkStream stream = client.GetStream();
    var received = new MemoryStream();
    await stream.CopyToAsync(received);
    string request = Encoding.UTF8.GetString(received.ToArray());
    if (request.Length == 0)
    {
        continue;
    }
    Console.WriteLine("<- " + request);
    string reply = Answer(request.Split('&').Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : ""));
    Console.WriteLine("-> " + reply.Replace("\r\n", " | "));
    await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
}

string Answer(Dictionary<string, string> request)
{
    string msgType = request.GetValueOrDefault("MsgType");
    switch (msgType)
    {
        case MessageType.Purchase:
            return Transact(request, "PURCHASE", "0110");
        case MessageType.Refund:
            return Transact(request, "REFUND", "0210");
        case MessageType.Reversal:
            Transaction found = batch.FirstOrDefault(t => t.MsgID == request.GetValueOrDefault("MsgID") && card[^4..] == request.GetValueOrDefault("CardNumberShort"));
            if (found == null)
            {
                return Error(msgType, "Transaction not found");
            }
            batch.Remove(found);
            return Reply("0410", found.MsgID, "REVERSAL", found.Amount, "Reversed");
        case MessageType.Management:
            return Manage(request);
    }
    return Error(msgType, "Unknown message");
}

// Confirm, last receipt and batch.
string Manage(Dictionary<string, string> request)
{
    switch (request.GetValueOrDefault("MsgCode"))
    {
        case MessageCode.ConfirmTransaction:
            bool confirmed = pending != null;
            if (confirmed)
            {
                batch.Add(pending);
                pending = null;
            }
            return "MsgType=0810&MsgCode=" + MessageCode.ConfirmTransaction + "&Approved=" + (confirmed ? "1" : "0");
        case MessageCode.LastReceipt:
            return "MsgType=0810&MsgCode=" + MessageCode.LastReceipt + (lastReceipt == null ? "" : "&Receipt=" + lastReceipt);
        case MessageCode.SendBatch:
            long net = batch.Sum(t => t.Kind == "REFUND" ? -t.Amount : t.Amount);
            string totalList = (batch.Count > 0 ? scheme + "/" + Totals(batch) + "//" : "") + "samtals/" + Totals(batch) + "/samtals/" + batch.Count + "/" + net;
            batch.Clear();
            return "MsgType=0810&MsgCode=" + MessageCode.SendBatch + "&TotalList=" + totalList;
    }
    return Error(MessageType.Management, "Unknown message");
}

// A purchase or refund: approved up to the limit, counted once the POS confirms it.
string Transact(Dictionary<string, string> request, string kind, string replyType)
{
    if (request.GetValueOrDefault("TransCurrency") != ((int)Currency).ToString())
    {
        return Error(request["MsgType"], "Wrong currency code");
    }
    long amount = long.Parse(request["TransAmount"]);
    bool approved = amount <= Limit;
    string msgID = (++lastId).ToString("D6");
    pending = approved ? new Transaction(msgID, kind, amount) : null;
    return Reply(replyType, msgID, kind, amount, approved ? "Approved" : "Declined") + "&Approved=" + (approved ? "1" : "0");
}

string Reply(string replyType, string msgID, string kind, long amount, string text)
{
    string copy = "[B][B]" + kind + "\r\nCard: " + masked + "\r\nAmount: " + (amount / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + Currency
        + "\r\nRef: " + msgID + "\r\nResult: " + text + "\r\n";
    lastReceipt = copy + "Merchant copy[X][X]" + copy + "Customer copy";
    return "MsgType=" + replyType + "&MsgID=" + msgID + "&TransAmount=" + amount + "&TransCurrency=" + (int)Currency + "&ResponseText=" + text
        + "&CardNumber=" + masked + "&AuthAgt=" + scheme + "&Receipt=" + lastReceipt;
}

// Per kind: its count, its amount in hundredths and the currency.
string Totals(List<Transaction> transactions)
{
    return string.Join("/", kinds.Select(kind =>
        kind + "/" + transactions.Count(t => t.Kind == kind) + "/" + transactions.Where(t => t.Kind == kind).Sum(t => t.Amount) + "/" + Currency));
}

static string Error(string msgType, string text)
{
    return "MsgType=" + msgType + "&ResponseCode=" + text;
}

record Transaction(string MsgID, string Kind, long Amount);
