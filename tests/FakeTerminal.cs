using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelveDex.Engine.Plugin.Valitor.Switch;

namespace Tests
{
    /// <summary>
    /// A loopback listener that answers the given replies in turn, one per connection, and keeps
    /// the requests it got. The EFT it makes reaches it through EAManagementSwitch.
    /// </summary>
    internal sealed class FakeTerminal
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public List<string> Requests { get; } = new List<string>();
        public EFT Eft { get; }

        public FakeTerminal(params string[] replies)
        {
            listener.Start();
            Eft = new EFT(new EAManagementSwitch("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            _ = Task.Run(async () =>
            {
                foreach (string reply in replies)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync();
                    NetworkStream stream = client.GetStream();
                    var request = new MemoryStream();
                    await stream.CopyToAsync(request);
                    Requests.Add(Encoding.UTF8.GetString(request.ToArray()));
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                }
                listener.Stop();
            });
        }
    }
}
