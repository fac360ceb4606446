/*
 * Hosts a tabbed page that edits a move item through a MoveOverViewModel. The caller sets moveItem
 * and then calls SetPage, which loads the view model, binds it and opens the hand-edit tab.
 * Showing the QR tab adds a camera scanner and overlay to ScanGrid, and any other tab removes
 * them; each scan result is passed to the view model. Closing by PIN checks the entered text, asks
 * the view model to close the item and pops the page if that succeeds.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LordeTor.Models;
using LordeTor.ViewModels.Move;
using Xamarin.Essentials;
using LordeTor.Services;
using ZXing.Net.Mobile.Forms;
using LordeTor.Resources;

namespace LordeTor.Views.Move
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MoveOverViewPage : TabbedPage
    {
        public MoveOverViewModel vm { get; set; }
        public MoveItem moveItem { get; set; }
        public bool IsEditable = true;
        public MoveOverViewPage(bool isEditable)
        {
            InitializeComponent();
            vm = new MoveOverViewModel(App.Scanner);
            IsEditable = isEditable;
        }
        /// <summary>
        /// moveItem must be assigned before this call, because it is copied into EditMove before
        /// LoadData runs.
        /// </summary>
        public void SetPage()
        {
            vm.EditMove = moveItem;
            vm.LoadData();
            vm.IsActive = true;
            vm.parentPage = this;
            vm.SetQRcodeVisible(false); //default to schowany QR kod
            // The Remove and scan handlers cast BindingContext back to MoveOverViewModel, so it
            // must stay this view model.
            this.BindingContext = vm;

            CurrentPage = this.HandEditPage; //dalsi zalozka hned otevrena            
            CloseByPin.IsVisible = false;
        }
        private void Remove_Clicked(object sender, EventArgs e)
        {  
            // The context menu item inherits the row's MoveDetailBarcode as its BindingContext,
            // and that item's id selects the barcode to delete.
            var item = ((MenuItem)sender).BindingContext as MoveDetailBarcode;  
            (this.BindingContext as MoveOverViewModel).DeleteBarcode(item.id);  
        }

        protected override bool OnBackButtonPressed()
        {
            vm.IsActive = false;
            vm.IsVisibleQR = false;
            return base.OnBackButtonPressed();
        }
        protected override void OnDisappearing()
        {
            vm.IsActive = false;
            base.OnDisappearing();
        }

        private void btSetPIN_Clicked(object sender, EventArgs e)
        {
            CloseByPin.IsVisible = true;
        }

        private async void btCloseByPIN_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txPIN.Text))
            {
                await DisplayAlert(AppResources.Msg_Err, AppResources.Msg_NoPin + "!", AppResources.Msg_Succ);
                return;
            }
            // A failed TryParse short-circuits the check, so the view model is asked to close the
            // item only when the text parses. For example, "12a" shows the PIN error without
            // calling CloseMoveItemByPin.
            if (!int.TryParse(txPIN.Text, out int pin) || !await vm.CloseMoveItemByPin(pin))
            {
                await DisplayAlert(AppResources.Msg_Err, AppResources.Msg_ErrPin + "!", AppResources.Msg_Succ);
                return;
            }
            CloseByPin.IsVisible = false;
            await App.Current.MainPage.Navigation.PopAsync();
        }
        public void SetDisplayError(string message)
        {
            // Vibration and the alert are sent to the UI thread, so this method can be called from
            // a background thread.
            Device.BeginInvokeOnMainThread(() => //Buggfix, musí se to spustit z jiného vlákna
            {
                Vibration.Vibrate();
                DisplayAlert(AppResources.Msg_Err, message, AppResources.Msg_Succ);
            });

        }
        private void TabbedPage_CurrentPageChanged(object sender, EventArgs e)
        {
            TabbedPage tabbedPage = sender as TabbedPage;
            if (tabbedPage != null)
            {
                ContentPage page = tabbedPage.CurrentPage as ContentPage;
                if (page == QRscanTab)
                    ShowScanner();
                else
                    HideScanner();
            }
        }
        /// <summary>
        /// Each call appends a new scanner view and overlay to ScanGrid, and HideScanner removes
        /// them when another tab is selected.
        /// </summary>
        private void ShowScanner()
        {
            var scanView = new ZXingScannerView
            {
                WidthRequest = 300,
                HeightRequest = 300,
                IsAnalyzing = true,
                IsScanning = true,

                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            scanView.OnScanResult += scanView_OnScanResult;
            var overlay = new ZXingDefaultOverlay
            {
                TopText = AppResources.ScanQr_Focus
            };

            ScanGrid.Children.Add(scanView);
            ScanGrid.Children.Add(overlay);

        }
        /// <summary>
        /// Result is set before the command runs, so the command sees the current scan.
        /// </summary>
        private void scanView_OnScanResult(ZXing.Result result)
        {
            ((MoveOverViewModel)this.BindingContext).Result = result;
            ((MoveOverViewModel)this.BindingContext).OnScanQRResultCommand();
        }
        private void HideScanner()
        {
            // A count above 2 means the scanner pair is present. Index 3 is removed first: with 4
            // children, RemoveAt(3) drops the overlay, and RemoveAt(2) then drops the scanner. The
            // reverse order would shift the overlay down to index 2 and put index 3 out of range.
            if (ScanGrid.Children.Count > 2) //index 0 is AddQRGodeButton
            { // index 2,3 is Scanner
                ScanGrid.Children.RemoveAt(3);
                ScanGrid.Children.RemoveAt(2);
            }
        }
    }
}
