/*
 * Saves the Bluetooth printer whose device name matches a scanned barcode. Each scan starts a
 * discovery through the platform IConnectionManager, with this object acting as the
 * DiscoveryHandler. FoundPrinter is called for each printer found and stores its name and address
 * in Settings on a match. DiscoveryFinished then notifies the view.
 */
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;
using LordeTor.Services.Models;
using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.ViewModels.Print
{
    public partial class DiscoveryPrintViewModel : ScannerBaseViewModel, DiscoveryHandler
    {
        public DiscoveryPrintViewModel(IScannerService scannerService) : base(scannerService)
        {
            ScanBarcodeEvent += BarcodeReaderEvent;
        }

        /// <summary>
        /// Looks among the printers in range for the one whose name was scanned.
        /// </summary>
        public void BarcodeReaderEvent()
        {
            DependencyService.Get<IConnectionManager>().FindBluetoothPrinters(this);
        }

        /// <summary>
        /// Each match overwrites Settings, so if several printers carry the scanned name, the last
        /// one reported is kept.
        /// </summary>
        public void FoundPrinter(DiscoveredPrinter printer)
        {
            var found = new DiscoveredPrinterClass(printer);
            if (found.DeviceName == ScannedBarcodeText)
            {
                Settings.PrinterName = found.DeviceName;
                Settings.PrinterBTadress = found.Address;
            }
        }

        /// <summary>
        /// Errors are only written to the console, and Settings keeps any printer saved earlier.
        /// </summary>
        public void DiscoveryError(string message)
        {
            System.Console.WriteLine("Discovery Error: " + message);
        }

        /// <summary>
        /// Raised once discovery ends, whether or not a printer matched.
        /// </summary>
        public void DiscoveryFinished()
        {
            NotifyPropertyChanged(nameof(ScannedBarcodeText));
        }
    }
}
