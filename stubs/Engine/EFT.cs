// Stands in for the engine's payment types (MelveDex.Engine.Domain.EFT): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Core;

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string message);

    public interface IPED
    {
        event EFTProgressUpdate ProgressUpdate;
    }

    public interface IEFT
    {
        bool HasJournalScreen { get; }
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "");
        Task<string> GetLastRawTransactionDataAsync();
        Task CancelAsync();
        Task SendBatch();
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }
    }

    public class BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }
        public string TransactionId { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
    }

    public class RefundRequest : BaseRequest
    {
    }

    public class VoidRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
        public string CardNumberShort { get; set; }
    }

    public enum AuthorizationStatus { Undefined, Authorized, Declined }

    public enum ResultCode { Success }

    public enum EFTVerificationMethod { Undefined, Signature }

    public enum TransactionType { UNDEFINED, PURCHASE, REFUND, VOID }

    public enum SessionResponse { SUCESS }

    public class TransactionResponse
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public ResultCode ResultCode { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public string EftMessage { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TransactionType TransactionType { get; set; }
        public string MaskedCardNumber { get; set; }
        public TenderType TenderType { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }

        public override string ToString()
        {
            return string.Format("TransactionId={0}, EFTTransactionId={1}, AuthorizationStatus={2}, ResultCode={3}, Amount={4} {5}, EftMessage={6}, VerificationMethod={7}, TransactionType={8}, MaskedCardNumber={9}, TenderType={10}",
                TransactionId, EFTTransactionId, AuthorizationStatus, ResultCode, AmountBreakdown?.TotalAmount, AmountBreakdown?.CurrencyCode,
                EftMessage, VerificationMethod, TransactionType, MaskedCardNumber, TenderType);
        }
    }

    public enum ReceiptType { Merchant, Customer }

    public class ReceiptLine
    {
        public string Line { get; set; }

        public override string ToString()
        {
            return Line;
        }
    }

    public class Receipt
    {
        private readonly ReceiptType receiptType;

        public Receipt(ReceiptType receiptType, bool mandatory)
        {
            this.receiptType = receiptType;
            Mandatory = mandatory;
        }

        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
        public bool Mandatory { get; }

        public ReceiptType GetReceiptType()
        {
            return receiptType;
        }

        public override string ToString()
        {
            return receiptType + " receipt (mandatory: " + Mandatory + ")";
        }
    }

    public static class ReceiptService
    {
        /// <summary>
        /// The customer copy must be printed when the transaction is authorized.
        /// </summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response)
        {
            return response.AuthorizationStatus == AuthorizationStatus.Authorized;
        }

        /// <summary>
        /// The merchant copy must be printed when the card holder signs for the transaction.
        /// </summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response)
        {
            return response.VerificationMethod == EFTVerificationMethod.Signature;
        }
    }

    public class EFTException : EngineException
    {
        public enum EFTErrorCode { ERROR_INVALID_TRANSACTION_DATA, ERROR_UNKNOWN, ERROR_NOT_ALLOWED, ERROR_DENIED }

        public EFTErrorCode ErrorCode { get; }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// The currency for an ISO 4217 numeric code ("352") or its letters ("ISK").
        /// </summary>
        public CurrencyCode GetCurrencyCode(string code)
        {
            return int.TryParse(code, out int number) ? (CurrencyCode)number : Enum.Parse<CurrencyCode>(code, true);
        }
    }
}
