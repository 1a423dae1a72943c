using System.Collections.Generic;
using System.Linq;
using MelveDex.Engine.Domain;

namespace MelveDex.Engine.Plugin.Valitor.Switch.ValitorRequest
{
    public static class MessageType
    {
        public const string Purchase = "0100";
        public const string Refund = "0200";
        public const string Reversal = "0400";
        public const string Management = "0800";
    }

    /// <summary>
    /// Codes of the management (0800) messages.
    /// </summary>
    public static class MessageCode
    {
        public const string ConfirmTransaction = "700";
        public const string LastReceipt = "701";
        public const string SendBatch = "702";
    }

    /// <summary>
    /// A request to the terminal. Its wire form is "Key=value&amp;Key=value" of the fields that are set.
    /// </summary>
    public abstract class Request
    {
        protected abstract IEnumerable<KeyValuePair<string, object>> Fields();

        protected static KeyValuePair<string, object> Field(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        public override string ToString()
        {
            return string.Join("&", Fields().Where(f => f.Value != null).Select(f => f.Key + "=" + f.Value));
        }
    }

    /// <summary>
    /// A purchase or refund: the amount in whole hundredths and the currency's numeric code.
    /// </summary>
    public class BaseRequest : Request
    {
        public string MsgType { get; set; }
        public decimal? TransAmount { get; set; }
        public CurrencyCode? TransactionCurrency { get; set; }

        protected override IEnumerable<KeyValuePair<string, object>> Fields()
        {
            yield return Field("MsgType", MsgType);
            yield return Field("TransAmount", (long?)(TransAmount * 100));
            yield return Field("TransCurrency", (int?)TransactionCurrency);
        }
    }

    /// <summary>
    /// A void, which the terminal matches by MsgID and the card's short number.
    /// </summary>
    public class ReversalRequest : BaseRequest
    {
        public string CardNumberShort { get; set; }
        public string MsgID { get; set; }

        protected override IEnumerable<KeyValuePair<string, object>> Fields()
        {
            return base.Fields().Append(Field("CardNumberShort", CardNumberShort)).Append(Field("MsgID", MsgID));
        }
    }

    /// <summary>
    /// A management message, named by its code.
    /// </summary>
    public abstract class ManagementRequest : Request
    {
        public string MsgType { get; set; }
        public string MsgCode { get; set; }

        protected override IEnumerable<KeyValuePair<string, object>> Fields()
        {
            yield return Field("MsgType", MsgType);
            yield return Field("MsgCode", MsgCode);
        }
    }

    public class ReceiptRequest : ManagementRequest
    {
    }

    public class EndRequest : ManagementRequest
    {
    }

    public class BatchRequest : ManagementRequest
    {
        public string PosPrint { get; set; }

        protected override IEnumerable<KeyValuePair<string, object>> Fields()
        {
            return base.Fields().Append(Field("PosPrint", PosPrint));
        }
    }
}
