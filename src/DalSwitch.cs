using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    /// <summary>
    /// Exchanges messages with the terminal: one request and its reply per TCP connection.
    /// </summary>
    public class DalSwitch
    {
        private readonly string host;
        private readonly int port;

        public DalSwitch(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Sends the request, closes the sending side and reads the terminal's reply to its end.
        /// </summary>
        public async Task<string> ProcessTransactionAsync(string request)
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(host, port);
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(request);
                await stream.WriteAsync(data, 0, data.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync();
                }
            }
        }
    }
}
