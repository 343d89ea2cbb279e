// Stands in for rda.SocketsForPCL (Sockets.Plugin): a TCP client socket, done with .NET's TcpClient.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Sockets.Plugin
{
    public class TcpSocketClient : IDisposable
    {
        readonly TcpClient client = new TcpClient();

        public Stream ReadStream => client.GetStream();

        public Stream WriteStream => client.GetStream();

        /// <summary>
        /// Takes no secure flag, so the stream is never wrapped in TLS, unlike the library's
        /// ConnectAsync, which can do so.
        /// </summary>
        public Task ConnectAsync(string address, int port)
        {
            return client.ConnectAsync(address, port);
        }

        public Task DisconnectAsync()
        {
            client.Close();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
