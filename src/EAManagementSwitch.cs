using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    /// <summary>
    /// Management of the terminal, reached over TCP at the host and port it is given.
    /// </summary>
    public class EAManagementSwitch : IEAManagement
    {
        private readonly string host;
        private readonly int port;
        private ConnectionStatus connectionStatus = ConnectionStatus.DISCONNECTED;

        /// <summary>
        /// The link to the terminal that the transactions go through.
        /// </summary>
        public DalSwitch Dal { get; }

        public EAManagementSwitch(string host, int port)
        {
            this.host = host;
            this.port = port;
            Dal = new DalSwitch(host, port);
        }

        /// <summary>
        /// Tries a connection to the terminal and records whether it answered.
        /// </summary>
        public async Task InitAsync()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(host, port);
                }
                connectionStatus = ConnectionStatus.CONNECTED;
            }
            catch (SocketException ex)
            {
                Logger.Log(LoggingLevel.Warning, "Could not connect to the terminal (" + ex.Message + ")");
                connectionStatus = ConnectionStatus.DISCONNECTED;
            }
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            return Task.FromResult(connectionStatus);
        }
    }
}
