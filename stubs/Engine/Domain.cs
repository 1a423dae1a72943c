// Stands in for the engine's domain types (MelveDex.Engine.Domain): only the members the plug-in calls.
namespace MelveDex.Engine.Domain
{
    /// <summary>
    /// ISO 4217 currencies by their letters, with their numeric codes as values.
    /// </summary>
    public enum CurrencyCode { DKK = 208, ISK = 352, NOK = 578, SEK = 752, GBP = 826, USD = 840, EUR = 978 }

    public enum TenderType { Undefined, Visa, MasterCard, Maestro, Amex }
}
