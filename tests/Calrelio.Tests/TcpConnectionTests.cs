using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calrelio.IO;
using Xunit;

namespace Calrelio.Tests
{
    public class TcpConnectionTests
    {
        private static byte[] ReceiveExactly(Socket peer, int count)
        {
            byte[] buffer = new byte[count];
            int received = 0;
            peer.ReceiveTimeout = 5000;
            while (received < count)
                received += peer.Receive(buffer, received, count - received, SocketFlags.None);
            return buffer;
        }

        [Fact]
        public void PollModeWritesInOrderAndReadsThePeersReplyInParts()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpConnection connection = new TcpConnection(new TcpConnectionSettings("127.0.0.1", port), true);

            Assert.True(connection.Connect());
            Assert.True(connection.Connect());
            using (Socket peer = listener.AcceptSocket())
            {
                connection.Write(new byte[] { 1, 2, 3 }, 0, 3);
                connection.Write("\nXl1,1.5,2.25\r", Encoding.ASCII.GetEncoder());
                Assert.Equal(new byte[] { 1, 2, 3 }, ReceiveExactly(peer, 3));
                Assert.Equal("\nXl1,1.5,2.25\r", Encoding.ASCII.GetString(ReceiveExactly(peer, 14)));

                peer.Send(Encoding.ASCII.GetBytes("\nID:1\r"));
                Assert.True(Wait.Until(() => connection.IsDataAvailable));
                Assert.Equal("\nID", Encoding.ASCII.GetString(connection.Read(3)));
                Assert.True(connection.IsDataAvailable);
                Assert.Equal(":1\r", Encoding.ASCII.GetString(connection.Read()));
                Assert.False(connection.IsDataAvailable);

                connection.Disconnect();
                Assert.False(connection.IsConnected);
            }

            // The same instance connects again after a Disconnect, with a running worker.
            Assert.True(connection.Connect());
            using (Socket peer = listener.AcceptSocket())
            {
                connection.Write(new byte[] { 4 }, 0, 1);
                Assert.Equal(new byte[] { 4 }, ReceiveExactly(peer, 1));
                connection.Disconnect();
            }
            listener.Stop();
        }

        [Fact]
        public void EventModeRaisesDataReceivedWithThePeersBytesOnAThreadWithNoContext()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                TcpConnection connection = new TcpConnection(new TcpConnectionSettings(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
                byte[] received = null;
                connection.DataReceived += (sender, e) => received = e.Data;

                connection.Connect();
                using (Socket peer = listener.AcceptSocket())
                {
                    peer.Send(new byte[] { 10, 73, 68, 13 });
                    Assert.True(Wait.Until(() => received != null));
                    Assert.Equal(new byte[] { 10, 73, 68, 13 }, received);
                    connection.Disconnect();
                }
            }
            finally
            {
                listener.Stop();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void ConnectToAClosedPortThrowsAndStaysDisconnected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            TcpConnection connection = new TcpConnection(new TcpConnectionSettings("127.0.0.1", port), true);

            Assert.Throws<SocketException>(() => connection.Connect());
            Assert.False(connection.IsConnected);
        }
    }
}
