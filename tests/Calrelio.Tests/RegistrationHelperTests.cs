using System;
using Calrelio.Registration;
using Xunit;

namespace Calrelio.Tests
{
    public class RegistrationHelperTests
    {
        [Fact]
        public void AnUnknownTypeIsRefused()
        {
            // Assert.Throws fails on a subclass, so this also fixes the type as plain Exception.
            Exception e = Assert.Throws<Exception>(() => RegistrationHelper.GetRegKey("Q", "Plant", "2", "Dayton", "OH", "SO100"));
            Assert.Equal("Invalid Registration Type", e.Message);
        }

        [Fact]
        public void EveryDetailChangesTheKey()
        {
            string[] details = { "Plant", "2", "Dayton", "OH", "SO100" };
            string key = RegistrationHelper.GetRegKey("V", details[0], details[1], details[2], details[3], details[4]);

            for (int i = 0; i < details.Length; i++)
            {
                string[] changed = (string[])details.Clone();
                // Changing one detail at a time shows that each of the five goes into the key.
                changed[i] += "x";
                Assert.NotEqual(key, RegistrationHelper.GetRegKey("V", changed[0], changed[1], changed[2], changed[3], changed[4]));
            }
        }
    }
}
