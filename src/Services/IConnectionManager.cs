using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.Services
{
    /// <summary>
    /// The platform's Bluetooth printer access, found through DependencyService.
    /// </summary>
    public interface IConnectionManager
    {
        void FindBluetoothPrinters(DiscoveryHandler discoveryHandler);

        Connection GetBluetoothConnection(string macAddress);
    }
}
