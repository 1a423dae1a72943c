using System;
using System.Collections.Generic;
using System.Globalization;
using MelveDex.Engine.Domain.EFT;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    /// <summary>
    /// Reads a terminal receipt back into the field names of a live reply.
    /// </summary>
    public static class ReceiptParser
    {
        // The line naming the kind of transaction gives the MsgType of its reply.
        private static readonly Dictionary<string, string> MessageTypes = new Dictionary<string, string>
        {
            { "PURCHASE", "0110" }, { "REFUND", "0210" }, { "REVERSAL", "0410" }
        };

        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "Card", "CardNumber" }, { "Ref", "MsgID" }, { "Result", "ResponseText" }
        };

        /// <summary>
        /// Parses the lines "Card: ", "Amount: 1500.00 ISK", "Ref: " and "Result: " and the kind of
        /// transaction. The amount is given in hundredths ("150000"), as the terminal sends it.
        /// </summary>
        public static Dictionary<string, string> Parse(Receipt receipt)
        {
            var data = new Dictionary<string, string>();
            foreach (ReceiptLine receiptLine in receipt.Lines)
            {
                string line = receiptLine.Line.Trim();
                string[] labelValue = line.Split(new[] { ": " }, 2, StringSplitOptions.None);
                if (MessageTypes.TryGetValue(line, out string msgType))
                {
                    data["MsgType"] = msgType;
                }
                else if (labelValue[0] == "Amount")
                {
                    string[] amount = labelValue[1].Split(' ');
                    data["TransAmount"] = (decimal.Parse(amount[0], CultureInfo.InvariantCulture) * 100).ToString("0", CultureInfo.InvariantCulture);
                    data["TransCurrency"] = amount[1];
                }
                else if (labelValue.Length == 2 && Labels.TryGetValue(labelValue[0], out string key))
                {
                    data[key] = labelValue[1];
                }
            }
            return data;
        }
    }
}
