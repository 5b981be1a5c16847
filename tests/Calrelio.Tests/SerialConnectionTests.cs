using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Calrelio.IO;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Calrelio.Tests
{
    public class SerialConnectionTests
    {
        /// <summary>
        /// openpty from libc makes a pseudo-terminal pair, so this test needs a system with that
        /// call. The slave's path serves as the port name.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

        [Fact]
        public async Task PollModeCarriesBytesBothWaysOverAPseudoTerminal()
        {
            byte[] name = new byte[128];
            Assert.Equal(0, openpty(out int master, out int slave, name, IntPtr.Zero, IntPtr.Zero));
            // Trims the unused NUL bytes after the path that openpty wrote.
            string portName = Encoding.ASCII.GetString(name).TrimEnd('\0');
            // The master end plays the device. A buffer size of 1 turns FileStream buffering off,
            // so the writes below go straight out.
            using (FileStream device = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1))
            using (new SafeFileHandle((IntPtr)slave, true))
            {
                SerialConnection connection = new SerialConnection(new SerialConnectionSettings(portName, 9600, 8, Parity.None, StopBits.One), true);
                Assert.True(connection.Connect());

                connection.Write("\nXi1\r", Encoding.ASCII.GetEncoder());
                byte[] buffer = new byte[5];
                int received = 0;
                // A read may return fewer bytes than asked, so this loops until all five arrive.
                // WaitAsync bounds each read to five seconds.
                while (received < 5)
                {
                    received += await device.ReadAsync(buffer, received, 5 - received).WaitAsync(TimeSpan.FromSeconds(5));
                }
                Assert.Equal("\nXi1\r", Encoding.ASCII.GetString(buffer));

                device.Write(Encoding.ASCII.GetBytes("\n?\r"), 0, 3);
                device.Flush();
                // Wait.Until also sleeps 100 ms after the first bytes, so all three are there for
                // Read.
                Assert.True(Wait.Until(() => connection.IsDataAvailable));
                Assert.Equal("\n?\r", Encoding.ASCII.GetString(connection.Read()));

                connection.Disconnect();
                Assert.False(connection.IsConnected);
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
