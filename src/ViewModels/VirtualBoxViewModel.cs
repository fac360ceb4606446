/*
 * Shows the virtual boxes and the barcodes read so far, both fetched from the server. A barcode is
 * added either by scanning it or by picking a box, whose own barcode is then added. Most loaders
 * are async void and start one another without waiting. GetBarcodesAsync reloads the boxes through
 * GetData when it finishes, and both the SelectedBox setter and the scan handler trigger further
 * reloads. IsRefreshing is true while the boxes load and is cleared after a short pause.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using LordeTor.Resources;
using LordeTor.Helpers;

using ZXing;
using LordeTor.Services;
using LordeTor.Models;

namespace LordeTor.ViewModels
{
    public class VirtualBoxViewModel : ScannerBaseViewModel
    {
        public ObservableCollection<VirtualBox> VirtualBoxes { get; set; } = new ObservableCollection<VirtualBox>();
        public ObservableCollection<BarcodeReaded> Barcodes { get; set; } = new ObservableCollection<BarcodeReaded>();
        private VirtualBox _selectedBox;
        /// <summary>
        /// Seconds to wait after loading the boxes before announcing them: 0.2 s, which is 200 ms.
        /// </summary>
        const double RefreshDuration = 0.2;
        bool isRefreshing;
        public VirtualBoxViewModel(IScannerService scannerService) : base(scannerService)
        {
            GetData();
            GetBarcodesAsync();
            ScanBarcodeEvent += BarcodeReaderEvent;
        }

        /// <summary>
        /// Deletes by id, then reloads both barcodes and boxes through GetDataAsync.
        /// </summary>
        public async void DeleteBarcode(int id)
        {
            await apiServices.DeleteBarcodeAsync(id, Settings.AccessToken);
            await GetDataAsync();
        }

        /// <summary>
        /// The value must be non-null because its barcode is read. AddBarcodeAsync is not awaited
        /// here, so both reloads start without waiting for the add to finish.
        /// </summary>
        public VirtualBox SelectedBox
        {
            get { return _selectedBox; }
            set
            {
                _selectedBox = value;
                NotifyPropertyChanged("SelectedBox");
                AddBarcodeAsync(_selectedBox.barcode);
                GetBarcodesAsync();
                GetData();
            }
        }

        public async void GetData()
        {
            IsRefreshing = true;
            var result = await apiServices.GetVirtualBoxesAsync(Settings.AccessToken);
            VirtualBoxes = new ObservableCollection<VirtualBox>(result);
            // The pause keeps IsRefreshing true for at least 0.2 s after the data arrives.
            await Task.Delay(TimeSpan.FromSeconds(RefreshDuration));
            NotifyPropertyChanged("VirtualBoxes");
            IsRefreshing = false;
        }

        /// <summary>
        /// Does the same as GetData but can be awaited, so RefreshCommand ends only once the boxes
        /// are reloaded. The barcode reload it starts is not awaited and itself calls GetData
        /// again.
        /// </summary>
        public async Task GetDataAsync()
        {
            IsRefreshing = true;
            GetBarcodesAsync();
            var result = await apiServices.GetVirtualBoxesAsync(Settings.AccessToken);
            VirtualBoxes = new ObservableCollection<VirtualBox>(result);
            await Task.Delay(TimeSpan.FromSeconds(RefreshDuration));
            NotifyPropertyChanged("VirtualBoxes");
            IsRefreshing = false;
        }

        public ICommand RefreshCommand => new Command(async () => await GetDataAsync());
        public ICommand AddCommand => new Command<VirtualBox>(
            (VirtualBox vb) =>
            {
                ClickCommand(vb);
            }
        );

        private void ClickCommand(VirtualBox box)
        {
            // The SelectedBox setter sends the box's barcode.
            SelectedBox = box;
            // Raised a second time after the setter's own notification.
            NotifyPropertyChanged("SelectedBox");
        }

        public async void GetBarcodesAsync()
        {
            var result = await apiServices.GetBarcodesAsync(Settings.AccessToken);
            Barcodes = new ObservableCollection<BarcodeReaded>(result);
            NotifyPropertyChanged("Barcodes");
            // Every barcode reload also reloads the box list, so the boxes are refreshed whenever
            // the barcodes are.
            GetData();
        }

        public async void BarcodeReaderEvent()
        {
            // Awaits the add before reloading, so the fetched list includes the new barcode.
            await AddBarcodeAsync(ScannedBarcodeText);
            GetBarcodesAsync();
        }

        /// <summary>
        /// Notifies on every set, so the view sees both the start and the end of each load.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                return isRefreshing;
            }

            set
            {
                isRefreshing = value;
                NotifyPropertyChanged("IsRefreshing");
            }
        }

    }
}
