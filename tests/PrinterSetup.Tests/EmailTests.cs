using System;
using Devices;
using Xunit;

namespace PrinterSetup.Tests
{
    public class EmailTests
    {
        [Fact]
        public void TheChosenModelsRegistrationStoresTheAddressOnce()
        {
            var device = new D450("127.0.0.44").Start();
            try
            {
                Assert.Equal("SINDOH D450", MainForm.RegisterEmail("d", "127.0.0.44", "홍길동", "kim@example.com", true, "", s => { }));
                // The same name again is refused by the copier's book, so the first call really stored it there.
                Assert.ThrowsAny<Exception>(() => MainForm.RegisterEmail("d", "127.0.0.44", "홍길동", "kim@example.com", true, "", s => { }));
                // The N500 protocol does not reach a D-series copier: the dispatch picked the D-series path above.
                Assert.ThrowsAny<Exception>(() => MainForm.RegisterEmail("n500", "127.0.0.44", "이몽룡", "lee@example.com", true, "", s => { }));
            }
            finally { device.Stop(); }
        }
    }
}
