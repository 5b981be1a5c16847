using System;
using System.IO.Ports;
using System.Linq;
using Calrelio.Targets;
using Xunit;

namespace Calrelio.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The Devices dialog's changes are merged back with Except over this comparer, so a copy
        /// changed in any one value must not count as equal to its original.
        /// </summary>
        [Fact]
        public void AChangeToAnyValueMakesTheDeviceDiffer()
        {
            Device original = new Device { Name = "Scale", PortName = "COM1", IpAddress = "127.0.0.1", Port = 50001 };
            Action<Device>[] changes =
            {
                d => d.Name = "Other", d => d.IsSerial = true, d => d.PortName = "COM2",
                d => d.Baud = 19200, d => d.DataBits = 7, d => d.Parity = Parity.Even,
                d => d.StopBits = StopBits.Two, d => d.IpAddress = "127.0.0.2", d => d.Port = 50002
            };

            Assert.Empty(new[] { original.Copy() }.Except(new[] { original }, new Device()));
            foreach (Action<Device> change in changes)
            {
                Device edited = original.Copy();
                change(edited);
                Assert.Single(new[] { edited }.Except(new[] { original }, new Device()));
            }
        }
    }
}
