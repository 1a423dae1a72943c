/*
 * Holds the totals of a batch: per card scheme and kind of transfer in CardList, and per kind plus
 * a grand total in SummaryList, each line printing as one text line.
 */
using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Valitor.Switch.ValitorResponse
{
    /// <summary>
    /// The totals of a batch, by card and in summary.
    /// </summary>
    public class Batch
    {
        public List<Card> CardList { get; set; }
        public List<Summary> SummaryList { get; set; }

        public class Card
        {
            public string CardType { get; set; }
            public string TransferType { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// The tests expect this in currency units: a TotalList amount of 300000 hundredths
            /// prints as total=3000.
            /// </summary>
            public decimal TotalAmount { get; set; }

            public override string ToString()
            {
                return string.Format("Card: {0} {1} count={2} total={3}", CardType, TransferType, Count, TotalAmount);
            }
        }

        public class Summary
        {
            public string TransferType { get; set; }
            public int Count { get; set; }
            public decimal TotalAmount { get; set; }

            public override string ToString()
            {
                return string.Format("Summary: {0} count={1} total={2}", TransferType, Count, TotalAmount);
            }
        }
    }
}
