/*
 * Drives a scan-and-send screen in two steps. ScanCommand copies Result.Text into Barcode,
 * vibrates, stores the current location in placeString and shows the send button. AddCommand then
 * posts a record built from Barcode, placeString and the device id, resets Barcode to the prompt
 * resource, hides the button and reloads Barcodes from the API. The class implements its own
 * PropertyChanged rather than deriving from BaseViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using LordeTor.Models;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Essentials;
using LordeTor.Helpers;
using LordeTor.Services;
using LordeTor.Resources;
using System.Threading.Tasks;
using Plugin.DeviceInfo;

namespace LordeTor.ViewModels
{
    public class QRcodeViewModel : INotifyPropertyChanged
    {
        private readonly ProceduresManager proceduresManager = new ProceduresManager();
        private readonly ApiServices apiServices = new ApiServices();

        public ObservableCollection<BarcodeReaded> Barcodes { get; set; } = new ObservableCollection<BarcodeReaded>();

        public QRcodeViewModel()
        {
            ScanCommand = new Command(OnScanResultCommand);
        }

        /// <summary>
        /// Builds a new Command on every read, so each read of this property returns a distinct
        /// instance wrapping ClickCommand.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                return new Command(async () =>
                    {
                        await ClickCommand();
                    }
            );
            }
        }

        public async Task ClickCommand()
        {
            Console.WriteLine($"Chystám položku: {DateTime.Now}");
            // placeString is whatever the last scan stored; it is still null if no scan has run on
            // this instance.
            var bar = new BarcodeReaded() { barcode = Barcode, created = DateTime.Now, placeString = placeString, deviceID = CrossDeviceInfo.Current.Id };
            Console.WriteLine($"Odesílám do API: {DateTime.Now}");
            await apiServices.PostBarcodeAsync(bar, Settings.AccessToken);
            Console.WriteLine($"Končím API: {DateTime.Now}");
            Barcode = AppResources.Msg_BarCode;
            OnPropertyChanged("Barcode");
            OnPropertyChanged("Result");
            Console.WriteLine($"Vyskakuji: {DateTime.Now}");
            try
            {
                // Two haptic pulses follow the send; any failure, including unsupported hardware,
                // is swallowed so the list refresh still runs.
                HapticFeedback.Perform(HapticFeedbackType.Click);
                HapticFeedback.Perform(HapticFeedbackType.LongPress);
            }
            catch (FeatureNotSupportedException)
            {
                // Feature not supported on device
            }
            catch (Exception)
            {
                // Other error has occurred.
            }

            // The button stays hidden until OnScanResultCommand makes it visible again after the
            // next scan.
            IsVisibleClickButton = false;
            OnPropertyChanged(nameof(IsVisibleClickButton));
            //Aktualizace seznamu
            var list = await apiServices.GetBarcodesAsync(Settings.AccessToken);
            // The collection is replaced rather than cleared and refilled, so the view only picks
            // up the new list through the Barcodes notification below.
            Barcodes = new ObservableCollection<BarcodeReaded>(list);
            OnPropertyChanged("Barcodes");

        }

        public string Barcode { get; set; }

        public string placeString { get; set; }

        public bool IsVisibleClickButton {get; set;}

        /// <summary>
        /// The order matters: the button becomes visible only after Barcode and placeString are
        /// both set, so a send made through it uses this scan's values.
        /// </summary>
        private async void OnScanResultCommand()
        {
            Console.WriteLine($"Načítám Bar code: {DateTime.Now}");
            Barcode = Result.Text;
            OnPropertyChanged("Barcode");
            OnPropertyChanged("Result");
            try
            {
                // Use default vibration length
                Vibration.Vibrate();

                // Or use specified time
                Vibration.Vibrate(TimeSpan.FromSeconds(.5));
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Feature not supported on device
            }
            catch (Exception ex)
            {
                // Other error has occurred.
            }

            Console.WriteLine($"Odesílám polohu: {DateTime.Now}");
            placeString = proceduresManager.GetCurrentLocation();
            IsVisibleClickButton = true;
            OnPropertyChanged(nameof(IsVisibleClickButton));
        }

        public Result Result { get; set; }
        public Command ScanCommand { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Takes the name explicitly; unlike BaseViewModel's helper, it has no CallerMemberName
        /// default.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
