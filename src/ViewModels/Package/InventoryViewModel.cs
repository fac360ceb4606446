/*
 * Collects scanned package barcodes into a local inventory list, tagging each with the type of the
 * selected virtual box, and then sends the whole list to the server. The boxes are loaded from the
 * server once, at construction. After every change to the list, GetCount recomputes how many
 * listed codes each box type holds. Scans are ignored unless IsActive is true, and errors are
 * shown on the current InventoryPage. A successful send clears the list, turns scanning off and
 * closes the modal page, while a failed send keeps everything for another attempt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;
using LordeTor.Views;
using LordeTor.Views.Package;
using ZXing;

namespace LordeTor.ViewModels.Package
{
    public class InventoryViewModel : ScannerBaseViewModel
    {
        public ObservableCollection<PackageLogItem> packageLogItems { get; set; } = new ObservableCollection<PackageLogItem>();
        public ObservableCollection<VirtualBox> VirtualBoxes { get; set; } = new ObservableCollection<VirtualBox>();
        private VirtualBox _selectedBox;

        /// <summary>
        /// GetData is async void, so the constructor returns before the boxes arrive.
        /// </summary>
        public InventoryViewModel(IScannerService scannerService) : base(scannerService)
        {
            ScanBarcodeEvent += BarcodeReaderEvent;
            GetData();
        }

        /// <summary>
        /// A plain property that raises no notification. The scan handler checks it, and a
        /// successful send sets it back to false.
        /// </summary>
        public bool IsActive { get; set; }
        public VirtualBox SelectedBox
        {
            get { return _selectedBox; }
            set
            {
                _selectedBox = value;
                NotifyPropertyChanged("SelectedBox");
            }
        }

        public async void GetData()
        {
            try
            {
                var result = await apiServices.GetVirtualBoxesAsync(Settings.AccessToken);
                VirtualBoxes = new ObservableCollection<VirtualBox>(result);
                NotifyPropertyChanged("VirtualBoxes");
            }
            catch (Exception)
            {
                // On any failure the generic alert is shown and VirtualBoxes keeps its previous
                // contents.
                await Application.Current.MainPage.DisplayAlert(Resources.AppResources.Msg_Err, Resources.AppResources.Msg_ErrUnk, Resources.AppResources.Msg_Succ);
            }
        }

        public void BarcodeReaderEvent()
        {
            if (!IsActive)
                return;

            // The cast assumes the current page is an InventoryPage.
            if (SelectedBox == null)
            {
                ((InventoryPage)PagesMethod.GetCurrentPage()).SetDisplayError(Resources.AppResources.Msg_ErrBoxType);
                return;
            }

            // Each barcode appears at most once. A first scan adds a row with state 1 and the
            // current location, and a repeat scan only changes the existing row's type. For
            // example, scanning X while box type A is selected and again under type B leaves one
            // row, with type B.
            int count = packageLogItems.Where(c => c.barcode == ScannedBarcodeText).Count();
            if (count == 0)
            {
                var currentPlace = proceduresManager.GetCurrentLocation();
                var item = new PackageLogItem
                {
                    barcode = ScannedBarcodeText,
                    codeType = SelectedBox.type,
                    state = 1,
                    placeString = currentPlace
                };
                packageLogItems.Add(item);
            }
            else
            {
                packageLogItems.Where(c => c.barcode == ScannedBarcodeText).FirstOrDefault().codeType = SelectedBox.type;
            }
            GetCount();
            NotifyPropertyChanged("packageLogItems");
        }

        public void DeleteBarcode(string barcode)
        {
            // First throws if the barcode is not in the list.
            packageLogItems.Remove(packageLogItems.First(c => c.barcode == barcode));
            GetCount();
            NotifyPropertyChanged("packageLogItems");
        }

        public ICommand CloseInventoryCommand => new Command(() => { SendInventoryAsync(); });

        public async void SendInventoryAsync()
        {
            var sent = false;
            try
            {
                // The whole list is sent in one call. A false return and an exception both count
                // as not sent.
                sent = await apiServices.PostNewPackageCodesAsync(packageLogItems.ToList(), Settings.AccessToken);
            }
            catch (Exception)
            {
                // The server is unreachable: not sent.
            }
            if (!sent)
            {
                // The rows stay, so the inventory can be sent again.
                ((InventoryPage)PagesMethod.GetCurrentPage()).SetDisplayError(Resources.AppResources.Msg_ErrSend);
                return;
            }
            // The list is cleared only after a confirmed send, and scanning is turned off before
            // the modal page closes.
            packageLogItems.Clear();
            NotifyPropertyChanged("packageLogItems");
            IsActive = false;
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Counts rows per box type across the whole list. For example, rows of types A, A and B
        /// give counts 2, 1 and 0 for boxes of types A, B and C. The collection is rebuilt and
        /// announced so the view redraws, because Count is set on the existing box objects.
        /// </summary>
        public void GetCount()
        {
            var data = VirtualBoxes.ToList();
            foreach (var item in data)
            {
                item.Count = packageLogItems.Where(c => c.codeType == item.type).ToList().Count();
            }
            VirtualBoxes = new ObservableCollection<VirtualBox>(data);
            NotifyPropertyChanged("VirtualBoxes");
        }
    }
}
