using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    /// <summary>
    /// The payment plug-in the engine creates, with the terminal's accessory management.
    /// </summary>
    public class EFT : EFTSwitch
    {
        public EFT(IEAManagement eaManagement) : base(eaManagement)
        {
        }
    }
}
