using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;
using LordeTor.Resources;
using LordeTor.ViewModels;

namespace LordeTor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QRScanner : ContentPage
	{
		public QRScanner()
		{
			InitializeComponent();
			DeviceDisplay.KeepScreenOn = true;
		}


        public void scanView_OnScanResult(Result result)
        {
            // The camera reports on its own thread; the label is changed on the UI thread.
            Device.BeginInvokeOnMainThread(() => ShowText(result.Text));
        }

        private void ShowText(string text)
        {
            txPoloha.Text = text;
        }
    }
}
