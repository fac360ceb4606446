/*
 * Shows the signed-in user's barcode, opens a reusable inventory page, and requests a one-time
 * code that is shown as a QR code and PIN for a limited time. A tap on the sign button fetches the
 * code, shows it, and resets a shared countdown, which a single one-second timer runs down. The
 * timer hides the display when the count runs out. The countdown fields are shared between the
 * click handler and the timer callback, and the `_runTimer` flag keeps a second timer from
 * starting.
 */
using System;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;
using LordeTor.ViewModels;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LordeTor.Views.Package;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditMenuPage : ContentPage
    {
        private readonly ApiServices apiServices = new ApiServices();
        /// <summary>
        /// Holds the seconds left. Each new code resets it to `_defaultSeconds`, so this starting
        /// value is replaced before the timer reads it.
        /// </summary>
        private int _countSeconds = 50;
        private int _defaultSeconds = 20;
        /// <summary>
        /// True while a countdown timer is running. The timer callback clears it when it stops.
        /// </summary>
        private bool _runTimer;
        private InventoryPage inventoryPage;

        public EditMenuPage()
        {
            InitializeComponent();
            BindingContext = new BaseViewModel();
        }

        protected override void OnAppearing()
        {
            // Resets the barcode to the username each time the page appears, replacing any code
            // shown earlier.
            codeValue.BarcodeValue = LordeTor.Helpers.Settings.Username;
            base.OnAppearing();
        }
        private void CreatePackageInventoryButton_Clicked(object sender, EventArgs e)
        {
            // One inventory page is kept and reused, and `SetActive` is called on it before each
            // modal push.
            if (inventoryPage == null)
                inventoryPage = new InventoryPage();
            inventoryPage.SetActive();
            Application.Current.MainPage.Navigation.PushModalAsync(inventoryPage);
        }

        private async void SignOTcode_ClickedAsync(object sender, EventArgs e)
        {
            OTcodeItem ret = await apiServices.CreateOTcode(LordeTor.Helpers.Settings.AccessToken);
            if (ret != null)
            {
                // The whole code object is serialized to JSON and used as the barcode content.
                codeValue.BarcodeValue = JsonConvert.SerializeObject(ret);
                pgMeter.IsVisible = true;
                codeValue.IsVisible = true;
                HideQR.IsVisible = true;
                PINlabel.IsVisible = true;
                await scrollView.ScrollToAsync(PINlabel, ScrollToPosition.Start, true);
                _countSeconds = _defaultSeconds;
                PINlabel.Text = ret.Pin.ToString();
                if (_runTimer)
                {
                    // The running countdown starts again from the new code.
                    return;
                }
                _runTimer = true;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    _countSeconds--;
                    CountLabel.Text = _countSeconds.ToString();
                    pgMeter.Progress = (double)_countSeconds / _defaultSeconds;
                    // With a start of 20, the ticks from 19 to 0 keep the timer running. The tick
                    // that reaches -1 stops it and hides the display.
                    _runTimer = _countSeconds >= 0;
                    pgMeter.IsVisible = _runTimer;
                    // Once hidden by `HideQR`, the QR code stays hidden for the rest of this
                    // countdown, while the PIN stays visible.
                    HideQR.IsVisible = _runTimer && HideQR.IsVisible;
                    codeValue.IsVisible = _runTimer && codeValue.IsVisible;
                    PINlabel.IsVisible = _runTimer;
                    return _runTimer;
                });
            }
        }

        private void HideQR_Clicked(object sender, EventArgs e)
        {
            codeValue.IsVisible = false;
            HideQR.IsVisible = false;
        }

        private void CreateCrashButton_Clicked(object sender, EventArgs e)
        {
            Microsoft.AppCenter.Crashes.Crashes.GenerateTestCrash();
        }
    }
}
