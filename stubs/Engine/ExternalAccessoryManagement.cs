// Stands in for the engine's accessory management (MelveDex.Engine.Domain.ExternalAccessoryManagement):
// only the members the plug-in calls.
using System.Threading.Tasks;
using MelveDex.Engine.Core;

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum ConnectionStatus { CONNECTED, DISCONNECTED }

    public interface IEAManagement
    {
        Task InitAsync();
        Task<ConnectionStatus> GetConnectionStatusAsync();
    }

    public class EAException : EngineException
    {
        public enum EAErrorCode { ERROR_INVALID_ARGUMENT, ERROR_COULD_NOT_CONNECT }

        public EAErrorCode ErrorCode { get; }

        public EAException(EAErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
