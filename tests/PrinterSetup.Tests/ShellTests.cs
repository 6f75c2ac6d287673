using Xunit;

namespace PrinterSetup.Tests
{
    public class ShellTests
    {
        [Theory]
        [InlineData("scan", true)]
        [InlineData("scan_2.x-y", true)]
        [InlineData("", false)]
        [InlineData("스캔", false)]
        [InlineData("scan user", false)]
        [InlineData(".scan", false)]
        [InlineData("abcdefghijklmnopqrstu", false)]
        public void ValidUserAcceptsOnlyPlainLocalAccountNames(string user, bool ok)
        {
            Assert.Equal(ok, ScanPanelBase.ValidUser(user));
        }

        [Fact]
        public void LocalPrefixIsTheFirstAddressUpToItsLastDot()
        {
            string prefix = Snmp.LocalPrefix();
            var all = Snmp.LocalAddresses();
            if (all.Count == 0) Assert.Equal("", prefix);
            else Assert.True(all[0].StartsWith(prefix) && prefix.EndsWith(".") && prefix.Split('.').Length == 4);
        }
    }
}
