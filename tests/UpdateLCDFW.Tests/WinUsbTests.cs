using Xunit;

// WinUsb keeps static state and Loger sets itself up once: no test runs beside another.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace UpdateLCDFW.Tests
{
    public class WinUsbTests
    {
        [Fact]
        public void FindsNoPanelWhenNothingIsPlugged()
        {
            Assert.Empty(WinUsb.GetAllDevice(null));
        }
    }
}
