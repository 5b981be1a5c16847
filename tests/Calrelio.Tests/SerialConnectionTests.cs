using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calrelio.IO;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Calrelio.Tests
{
    public class SerialConnectionTests
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

        /// <summary>
        /// Opens a pseudo-terminal pair: the device end as a stream, the port end by its name.
        /// </summary>
        private static SerialConnectionSettings OpenPseudoTerminal(out FileStream device, out SafeFileHandle slave)
        {
            byte[] name = new byte[128];
            Assert.Equal(0, openpty(out int master, out int slaveFd, name, IntPtr.Zero, IntPtr.Zero));
            device = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            slave = new SafeFileHandle((IntPtr)slaveFd, true);
            return new SerialConnectionSettings(Encoding.ASCII.GetString(name).TrimEnd('\0'), 9600, 8, Parity.None, StopBits.One);
        }

        private static async Task<string> ReadExactly(FileStream device, int count)
        {
            byte[] buffer = new byte[count];
            int received = 0;
            while (received < count)
            {
                received += await device.ReadAsync(buffer, received, count - received).WaitAsync(TimeSpan.FromSeconds(5));
            }
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public async Task PollModeCarriesBytesBothWaysOverAPseudoTerminal()
        {
            SerialConnectionSettings settings = OpenPseudoTerminal(out FileStream device, out SafeFileHandle slave);
            using (device)
            using (slave)
            {
                SerialConnection connection = new SerialConnection(settings, true);
                Assert.True(connection.Connect());
                Assert.True(connection.Connect());

                connection.Write("\nXi1\r", Encoding.ASCII.GetEncoder());
                Assert.Equal("\nXi1\r", await ReadExactly(device, 5));

                device.Write(Encoding.ASCII.GetBytes("\n?\r"), 0, 3);
                device.Flush();
                Assert.True(Wait.Until(() => connection.IsDataAvailable));
                Assert.Equal("\n?\r", Encoding.ASCII.GetString(connection.Read()));

                connection.Disconnect();
                Assert.False(connection.IsConnected);

                // The same instance connects again after a Disconnect, with a running worker.
                Assert.True(connection.Connect());
                connection.Write("\nXi2\r", Encoding.ASCII.GetEncoder());
                Assert.Equal("\nXi2\r", await ReadExactly(device, 5));
                connection.Disconnect();
            }
        }

        [Fact]
        public void EventModeRaisesDataReceivedOnAThreadWithNoContext()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            SerialConnectionSettings settings = OpenPseudoTerminal(out FileStream device, out SafeFileHandle slave);
            try
            {
                SerialConnection connection = new SerialConnection(settings);
                byte[] received = null;
                connection.DataReceived += (sender, e) => received = e.Data;

                connection.Connect();
                device.Write(new byte[] { 10, 73, 68, 13 }, 0, 4);
                device.Flush();
                Assert.True(Wait.Until(() => received != null));
                Assert.Equal(new byte[] { 10, 73, 68, 13 }, received);
                connection.Disconnect();
            }
            finally
            {
                device.Dispose();
                slave.Dispose();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void ConnectToAMissingPortThrowsAndStaysDisconnected()
        {
            SerialConnection connection = new SerialConnection(new SerialConnectionSettings("/dev/ttyCalrelioMissing", 9600, 8, Parity.None, StopBits.One), true);

            Assert.ThrowsAny<Exception>(() => connection.Connect());
            Assert.False(connection.IsConnected);
        }
    }
}
