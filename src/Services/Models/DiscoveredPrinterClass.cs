using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.Services.Models
{
    /// <summary>
    /// A printer found in range, with the name it announces.
    /// </summary>
    public class DiscoveredPrinterClass : DiscoveredPrinter
    {
        public DiscoveredPrinterClass(DiscoveredPrinter printer) : base(printer.Address, printer.DiscoveryDataMap)
        {
        }

        public string DeviceName => DiscoveryDataMap.TryGetValue("FRIENDLY_NAME", out var name) ? name : Address;
    }
}
