using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;

namespace LordeTor.ViewModels.Print
{
    public partial class DiscoveryPrintViewModel : ScannerBaseViewModel
    {
        public DiscoveryPrintViewModel(IScannerService scannerService) : base(scannerService)
        {
            ScanBarcodeEvent += BarcodeReaderEventAsync;
        }
    }
}
