/*
 * Runs the login screen: the constructor binds a LoginViewModel built from App.Scanner, and
 * decoded QR results, from an inline camera view placed in ScanGrid, are passed to that view model
 * after a vibration attempt. A separate button pushes a QRScanner page instead. Language buttons
 * store the choice in Settings, switch the UI culture and rebuild the navigation stack. Company
 * buttons store a code in Settings and re-apply the navigation bar color, which OnAppearing also
 * applies whenever the page shows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using LordeTor.Helpers;
using LordeTor.ViewModels;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : Xamarin.Forms.ContentPage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();
            (Xamarin.Forms.Application.Current.MainPage as Xamarin.Forms.NavigationPage).BarBackgroundColor = Settings.HeaderBackroundColor;

        }
        public LoginPage()
        {
            InitializeComponent();
            BindingContext = new LoginViewModel(App.Scanner);

        }

        private async void NavigateToIdeasPage_OnClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new QRScanner());
        }

        
        /// <summary>
        /// Any vibration failure is caught and ignored, so the result still reaches the view model;
        /// the cast expects BindingContext to still be the LoginViewModel set in the constructor.
        /// </summary>
        private void scanView_OnScanResult(Result result)
        {
            try
            {
                Vibration.Vibrate();
                Vibration.Vibrate(TimeSpan.FromSeconds(0.5));
            }
            catch (FeatureNotSupportedException ex)
            {
                // Feature not supported on device
            }
            catch (Exception ex)
            {
                // Other error has occurred.
            }
            ((LoginViewModel)this.BindingContext).ScanCommandResult(result);
        }
        
        private void ShowScanner_Clicked(object sender, EventArgs e)
        {

            // Each click adds a new view and overlay to ScanGrid without removing earlier ones.
            var scanView = new ZXingScannerView
            {
                WidthRequest = 300,
                HeightRequest = 300,
                IsAnalyzing = true,
                IsScanning = true,
                VerticalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand,
                HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand
            };

            scanView.OnScanResult += (result) =>
                scanView_OnScanResult(result);

            var overlay = new ZXingDefaultOverlay
            {
                TopText = LordeTor.Resources.AppResources.ScanQr_Focus
            };

            ScanGrid.Children.Add(scanView);
            // The overlay is added after the scanner so it is drawn above it.
            ScanGrid.Children.Add(overlay);
        }
        
        private void Cesky_Clicked(object sender, EventArgs e)
        {
            SetCulture("Czech");
        }
        private void Hungarian_Clicked(object sender, EventArgs e)
        {
            SetCulture("Hungarian");
        }
        private void English_Clicked(object sender, EventArgs e)
        {
            SetCulture("English");
        }
        private void CompanyCZ_Clicked(object sender, EventArgs e)
        {
            SetCompany("cz");
        }
        private void CompanyHU_Clicked(object sender, EventArgs e)
        {
            SetCompany("hu");
        }
        private void CompanyTest_Clicked(object sender, EventArgs e)
        {
            SetCompany("test");
        }
        private void SetCompany(string company)
        {
            // The bar color is read from Settings again right after the company changes, so the
            // open page shows the current value.
            Settings.BaseCompany = company;
            (Xamarin.Forms.Application.Current.MainPage as Xamarin.Forms.NavigationPage).BarBackgroundColor = Settings.HeaderBackroundColor;

        }
        private void SetCulture(string culture)
        {
            // Takes the first neutral culture whose English name contains the argument; for
            // example, "Hungarian" gives the neutral Hungarian culture. First throws if nothing
            // matches.
            var cultureInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures).ToList().First(element => element.EnglishName.Contains(culture));
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            LordeTor.Resources.AppResources.Culture = cultureInfo;
            Settings.CultureName = culture;
            // A fresh NavigationPage with a new LoginPage replaces the whole stack, so the page is
            // built again under the new culture.
            Xamarin.Forms.Application.Current.MainPage = new Xamarin.Forms.NavigationPage(new LoginPage());

        }

    }
}
