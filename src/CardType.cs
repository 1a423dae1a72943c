using MelveDex.Engine.Domain;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    public static class CardType
    {
        /// <summary>
        /// The tender type of the card scheme that the terminal names in AuthAgt.
        /// </summary>
        public static TenderType GetCardTenderType(string authAgt)
        {
            switch (authAgt?.ToUpperInvariant())
            {
                case "VISA":
                    return TenderType.Visa;
                case "MASTERCARD":
                    return TenderType.MasterCard;
                case "MAESTRO":
                    return TenderType.Maestro;
                case "AMEX":
                    return TenderType.Amex;
                default:
                    return TenderType.Undefined;
            }
        }
    }
}
