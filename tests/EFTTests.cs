/*
 * Unit tests of the plug-in's EFT against canned terminal replies: each test builds a FakeTerminal
 * from the reply strings it should get, makes one IEFT call, then checks the request strings
 * listed in Requests and the TransactionResponse or exception that results. The constants model
 * one approved 1500 ISK purchase, MsgID 000042, with a two-copy receipt. An approved purchase or
 * refund is expected to be followed by the 0800/700 confirmation, a void and management calls by
 * nothing, and invalid amounts by no request at all.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Valitor.Switch;
using MelveDex.Engine.Plugin.Valitor.Switch.ValitorRequest;
using Xunit;

namespace Tests
{
    public class EFTTests
    {
        /// <summary>
        /// One receipt copy; its Amount line is in currency units with two decimals, while the
        /// reply's TransAmount carries the same sum as 150000 hundredths.
        /// </summary>
        private const string Copy = "[B][B]PURCHASE\r\nCard: ************1234\r\nAmount: 1500.00 ISK\r\nRef: 000042\r\nResult: Approved\r\n";
        /// <summary>
        /// Merchant copy first, then [X][X], then the customer copy, which is where the purchase
        /// test expects the receipt to be split.
        /// </summary>
        private const string Receipt = Copy + "Merchant copy[X][X]" + Copy + "Customer copy";
        /// <summary>
        /// AuthAgt=VISA is what CardType.GetCardTenderType maps to TenderType.Visa, compared
        /// case-insensitively.
        /// </summary>
        private const string Purchase = "MsgType=0110&MsgID=000042&Approved=1&TransAmount=150000&TransCurrency=352&ResponseText=Approved&CardNumber=************1234&AuthAgt=VISA&Receipt=" + Receipt;
        private const string Confirmed = "MsgType=0810&MsgCode=700&Approved=1";
        private const string ConfirmRequest = "MsgType=0800&MsgCode=700";

        private static AmountBreakdown Amount(decimal total, CurrencyCode currency = CurrencyCode.ISK)
        {
            return new AmountBreakdown { TotalAmount = total, CurrencyCode = currency };
        }

        [Fact]
        public async Task Purchase_SendsRequest_MapsReply_AndConfirms()
        {
            var terminal = new FakeTerminal(Purchase, Confirmed);

            TransactionResponse response = await terminal.Eft.PurchaseAsync(new PurchaseRequest { TransactionId = "pos-1", AmountBreakdown = Amount(1500) });

            // 1500 × 100 gives TransAmount=150000 and ISK its numeric code 352, in the field order
            // of BaseRequest.Fields; the confirmation comes second.
            Assert.Equal(new[] { "MsgType=0100&TransAmount=150000&TransCurrency=352", ConfirmRequest }, terminal.Requests);
            Assert.Equal(AuthorizationStatus.Authorized, response.AuthorizationStatus);
            Assert.Equal(("pos-1", "000042", TransactionType.PURCHASE, TenderType.Visa), (response.TransactionId, response.EFTTransactionId, response.TransactionType, response.TenderType));
            Assert.Equal((1500m, CurrencyCode.ISK), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CurrencyCode));
            // Expected: the customer copy is mandatory for this authorized purchase, the merchant
            // copy is not.
            Assert.True(response.CustomerReceipt.Mandatory);
            Assert.False(response.MerchantReceipt.Mandatory);
            // Receipts: split at [X][X], the first the merchant's, with the bold marks stripped.
            Assert.Equal("PURCHASE", response.MerchantReceipt.Lines[0].Line);
            Assert.Equal("Merchant copy", response.MerchantReceipt.Lines.Last().Line);
            Assert.Equal("Customer copy", response.CustomerReceipt.Lines.Last().Line);
        }

        [Fact]
        public async Task Refund_SendsRequest_AndConfirms()
        {
            // Replacing 0110 changes only the MsgType, turning the purchase reply into a refund
            // reply.
            var terminal = new FakeTerminal(Purchase.Replace("0110", "0210"), Confirmed);

            TransactionResponse response = await terminal.Eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(500) });

            Assert.Equal(new[] { "MsgType=0200&TransAmount=50000&TransCurrency=352", ConfirmRequest }, terminal.Requests);
            Assert.Equal((AuthorizationStatus.Authorized, TransactionType.REFUND), (response.AuthorizationStatus, response.TransactionType));
        }

        [Fact]
        public async Task Void_SendsMsgIdAndShortCard_WithoutConfirm()
        {
            var terminal = new FakeTerminal(Purchase.Replace("0110", "0410"));

            TransactionResponse response = await terminal.Eft.VoidAsync(new VoidRequest { EFTTransactionId = "000042", CardNumberShort = "1234", AmountBreakdown = Amount(1500) });

            // No TransCurrency field appears; Request.ToString leaves out null values, so the
            // currency must stay unset on a reversal, and CardNumberShort and MsgID follow the
            // base fields as ReversalRequest.Fields appends them.
            Assert.Equal(new[] { "MsgType=0400&TransAmount=150000&CardNumberShort=1234&MsgID=000042" }, terminal.Requests);
            Assert.Equal((TransactionType.VOID, "000042", 1500m), (response.TransactionType, response.EFTTransactionId, response.AmountBreakdown.TotalAmount));
            Assert.NotEqual(AuthorizationStatus.Authorized, response.AuthorizationStatus);
        }

        [Fact]
        public async Task LastTransaction_IsParsedFromItsReceipt()
        {
            // Only the 701 reply is supplied; the amount comes from the receipt line "Amount:
            // 1500.00 ISK", which ReceiptParser turns into 150000 hundredths and the test expects
            // back as 1500.
            var terminal = new FakeTerminal("MsgType=0810&MsgCode=" + MessageCode.LastReceipt + "&Receipt=" + Receipt);

            TransactionResponse response = await terminal.Eft.GetTransactionAsync();

            Assert.Equal(new[] { "MsgType=0800&MsgCode=" + MessageCode.LastReceipt }, terminal.Requests);
            Assert.Equal(("000042", TransactionType.PURCHASE, "************1234", "Approved"), (response.EFTTransactionId, response.TransactionType, response.MaskedCardNumber, response.EftMessage));
            Assert.Equal((1500m, CurrencyCode.ISK), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.CurrencyCode));
            // A transaction read back from its receipt marks neither copy mandatory.
            Assert.False(response.CustomerReceipt.Mandatory || response.MerchantReceipt.Mandatory);
        }

        [Fact]
        public async Task LastRawTransactionData_IsTheReplyAsSent()
        {
            var terminal = new FakeTerminal(Purchase);

            // The raw data is the reply text unchanged, fetched with a 701 last-receipt request.
            Assert.Equal(Purchase, await terminal.Eft.GetLastRawTransactionDataAsync());
            Assert.Equal(new[] { "MsgType=0800&MsgCode=" + MessageCode.LastReceipt }, terminal.Requests);
        }

        [Fact]
        public async Task SendBatch_LogsCardAndSummaryTotals()
        {
            // TotalList holds the VISA section, a // separator, the samtals section per kind, then
            // samtals with the count 2 and net 300000; each kind reads
            // kind/count/hundredths/currency.
            var terminal = new FakeTerminal("MsgType=0810&MsgCode=" + MessageCode.SendBatch
                + "&TotalList=VISA/PURCHASE/2/300000/ISK/REFUND/0/0/ISK//samtals/PURCHASE/2/300000/ISK/REFUND/0/0/ISK/samtals/2/300000");
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // SendBatch returns nothing, so the totals are read from the console; restoring
            // Console.Out in finally keeps a failing call from leaving it redirected for later
            // tests.
            Console.SetOut(log);
            try
            {
                await ((IEFT)terminal.Eft).SendBatch();
            }
            finally
            {
                Console.SetOut(console);
            }

            // BatchRequest appends PosPrint after MsgType and MsgCode.
            Assert.Equal(new[] { "MsgType=0800&MsgCode=" + MessageCode.SendBatch + "&PosPrint=1" }, terminal.Requests);
            foreach (string line in new[] { "Card: VISA PURCHASE count=2 total=3000", "Card: VISA REFUND count=0 total=0",
                "Summary: PURCHASE count=2 total=3000", "Summary: REFUND count=0 total=0", "Summary: samtals count=2 total=3000" })
            {
                Assert.Contains(line, log.ToString());
            }
        }

        [Fact]
        public async Task Cancel_IsNotAllowed()
        {
            // No replies are supplied; the call must fail with ERROR_NOT_ALLOWED.
            var ex = await Assert.ThrowsAsync<EFTException>(() => new FakeTerminal().Eft.CancelAsync());
            Assert.Equal(EFTException.EFTErrorCode.ERROR_NOT_ALLOWED, ex.ErrorCode);
        }

        [Fact]
        public async Task Sessions_StartAndFinish()
        {
            var terminal = new FakeTerminal();

            Assert.Equal(SessionResponse.SUCESS, await terminal.Eft.StartSessionAsync("client-1"));
            Assert.Equal(SessionResponse.SUCESS, await terminal.Eft.FinishSessionAsync());
        }

        [Theory]
        [InlineData("0")]
        [InlineData("-5")]
        [InlineData("12.50")]
        [InlineData("21474836")]
        public async Task Amounts_ThatAreZeroNegativeDecimalOrTooLarge_AreNotSent(string amount)
        {
            var terminal = new FakeTerminal();

            // Each of these amounts must be refused with ERROR_INVALID_TRANSACTION_DATA before any
            // request is written, which the empty Requests checks.
            var ex = await Assert.ThrowsAsync<EFTException>(() => terminal.Eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(decimal.Parse(amount, CultureInfo.InvariantCulture)) }));

            Assert.Equal(EFTException.EFTErrorCode.ERROR_INVALID_TRANSACTION_DATA, ex.ErrorCode);
            Assert.Empty(terminal.Requests);
        }

        [Fact]
        public async Task WrongCurrencyReply_IsInvalidTransactionData()
        {
            var terminal = new FakeTerminal("MsgType=0100&ResponseCode=Wrong currency code");

            var ex = await Assert.ThrowsAsync<EFTException>(() => terminal.Eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500, CurrencyCode.EUR) }));

            Assert.Equal(EFTException.EFTErrorCode.ERROR_INVALID_TRANSACTION_DATA, ex.ErrorCode);
        }

        [Theory]
        [InlineData("0", null)]
        [InlineData("1", "MsgType=0810&MsgCode=700&Approved=0")]
        public async Task Purchase_NotApprovedOrNotConfirmed_IsDeclined(string approved, string confirmReply)
        {
            // With Approved=0 only the purchase reply is supplied; with Approved=1 the
            // confirmation reply says Approved=0. Either way the purchase must come back Declined.
            string reply = Purchase.Replace("Approved=1", "Approved=" + approved);
            var terminal = new FakeTerminal(confirmReply == null ? new[] { reply } : new[] { reply, confirmReply });

            TransactionResponse response = await terminal.Eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500) });

            Assert.Equal(AuthorizationStatus.Declined, response.AuthorizationStatus);
        }

        [Fact]
        public async Task VoidReplyOtherThan0410_IsDenied()
        {
            var terminal = new FakeTerminal("MsgType=0400&ResponseCode=Transaction not found");

            var ex = await Assert.ThrowsAsync<EFTException>(() => terminal.Eft.VoidAsync(new VoidRequest { EFTTransactionId = "9", CardNumberShort = "1234", AmountBreakdown = Amount(1500) }));

            // A reversal reply without MsgType 0410 must raise ERROR_DENIED with the ResponseCode
            // text as the message.
            Assert.Equal((EFTException.EFTErrorCode.ERROR_DENIED, "Transaction not found"), (ex.ErrorCode, ex.Message));
        }

        private class OtherManagement : IEAManagement
        {
            public Task InitAsync() => Task.CompletedTask;
            public Task<ConnectionStatus> GetConnectionStatusAsync() => Task.FromResult(ConnectionStatus.CONNECTED);
        }

        [Fact]
        public void OtherEAManagement_IsRefused()
        {
            // OtherManagement reports CONNECTED, so the constructor's refusal with
            // ERROR_INVALID_ARGUMENT cannot rest on connection status.
            var ex = Assert.Throws<EAException>(() => new EFT(new OtherManagement()));
            Assert.Equal(EAException.EAErrorCode.ERROR_INVALID_ARGUMENT, ex.ErrorCode);
        }
    }
}
