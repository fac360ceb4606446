/*
 * Code-behind for the main page, whose button handler opens a QRScanner page.
 */
using Xamarin.Forms;
using ZXing;
using ZXing.Common;
using ZXing.Net.Mobile.Forms;

namespace LordeTor.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        async void openScanner_Clicked(object sender, System.EventArgs e)
        {
            // Pushing onto the navigation stack keeps this page underneath for back navigation.
            await Navigation.PushAsync(new QRScanner());
        }
    }
}
