/*
 * Connects a hardware scanner service to sending barcode records. The constructor subscribes to
 * the service's scan event. Each scan stores the first barcode in ScannedBarcodeText, which raises
 * change notification, and then fires ScanBarcodeEvent so a page can react. Both AddBarcodeAsync
 * overloads stamp the record with the current time, location and device id before posting it with
 * the stored access token. CloseScanner hands teardown to the service.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services;
using LordeTor.Services.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.DeviceInfo;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;
using LordeTor.Resources;

namespace LordeTor.ViewModels
{
    public class ScannerBaseViewModel : INotifyPropertyChanged
    {
        public readonly ApiServices apiServices = new ApiServices();

        public readonly ProceduresManager proceduresManager = new ProceduresManager();

        string _scannedBarcodeText;
        /// <summary>
        /// Kept so that CloseScanner destroys the same instance the constructor subscribed to.
        /// </summary>
        private IScannerService _scannerService;
        public event PropertyChangedEventHandler PropertyChanged;

        public string ScannedBarcodeText
        {
            get => _scannedBarcodeText; set
            {
                _scannedBarcodeText = value;
                NotifyPropertyChanged("ScannedBarcodeText");
            }
        }

        public ScannerBaseViewModel(IScannerService scannerService)
        {
            _scannerService = scannerService;
            // A null scannerService throws here, so the argument is required.
            _scannerService.OnBarcodeScanned += _scannerService_OnBarcodeScanned;
        }

        private void _scannerService_OnBarcodeScanned(object sender, OnBarcodeScannedEventArgs e)
        {
            // Null-conditional access tolerates null event args or a null list. With several codes
            // only the first is used, and an empty list or a null first entry returns without any
            // notification.
            var result = e?.BarCodes?.FirstOrDefault();

            if (result == null)
                return;
            string barcode = result.Barcode;
            ScannedBarcodeText = barcode;

            Console.WriteLine("Získávám BARCODE: " + barcode);
            // Raised without a null check, so at least one handler must be attached before the
            // first scan, or this line throws.
            ScanBarcodeEvent();
        }

        /// <summary>
        /// Overload without movement id or count, and the caller gets no response back; a failed
        /// post goes to App Center.
        /// </summary>
        public  async Task AddBarcodeAsync(string barcode)
        {
            Console.WriteLine($"Chystám položku: {DateTime.Now}");
            string place = proceduresManager.GetCurrentLocation();
            var bar = new BarcodeReaded() { barcode = barcode, created = DateTime.Now, placeString = place, deviceID = CrossDeviceInfo.Current.Id };
            Console.WriteLine("Odesílám BARCODE: " + barcode);
            Console.WriteLine($"Odesílám do API: {DateTime.Now}");
            try
            {
                await apiServices.PostBarcodeAsync(bar, Settings.AccessToken);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            Console.WriteLine($"Končím API: {DateTime.Now}");

        }

        /// <summary>
        /// Returns the API response on success. On any exception it returns a fresh ApiResponse
        /// with Success false and Message set to the Msg_ErrSend resource, so callers check Success
        /// instead of catching. count defaults to 1.
        /// </summary>
        public async Task<ApiResponse> AddBarcodeAsync(string barcode, Guid idMove, int count = 1)
        {
            Console.WriteLine($"Chystám položku: {DateTime.Now}");
            string place = proceduresManager.GetCurrentLocation();
            var item = new BarcodeReaded() { barcode = barcode, created = DateTime.Now, placeString = place, deviceID = CrossDeviceInfo.Current.Id, idMove = idMove, Count = count };
            Console.WriteLine("Odesílám BARCODE: " + barcode);
            Console.WriteLine($"Odesílám do API: {DateTime.Now}");
            ApiResponse ret = new ApiResponse();

            try
            {
                // ConfigureAwait(false) lets the catch, the finally and the return run off the
                // captured context, for example on a pool thread rather than the UI thread.
                ret =  await apiServices.PostBarcodeAsync(item, Settings.AccessToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                 // These properties attach the user, barcode, movement id, device id and short
                 // time to the App Center error report so a failed send can be traced.
                 var properties = new Dictionary<string, string> {
                                { "User", Settings.Username },
                                { "Barcode", barcode },
                                { "IdMove", item.idMove.ToString() },
                                { "DeviceId",  item.deviceID.ToString()},
                                { "Kdy", DateTime.Now.ToShortTimeString() },
                };



                Crashes.TrackError(ex, properties);
                ret.Success = false;
                ret.Message = AppResources.Msg_ErrSend;
            }
            finally
            {
                Console.WriteLine($"Končím API: {DateTime.Now}");
            }
            return ret;
        }

        public void NotifyPropertyChanged([CallerMemberName] string propertyName ="" )
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void ScanBarcodeDelegate();
        public event ScanBarcodeDelegate ScanBarcodeEvent;

        public void CloseScanner()
        {
            // Teardown is delegated to the service; the event subscription made in the constructor
            // is left in place.
            _scannerService.Destroy();
        }

        /// <summary>
        /// Duplicates BaseViewModel's mapping, because this class does not derive from it.
        /// </summary>
        public Color HeaderBacroundColor
        {
            get
            {
                switch (Settings.BaseCompany)
                {
                    case "hu":
                        {
                            return Color.Brown;
                        }
                    case "test":
                        {
                            return Color.DarkOliveGreen;
                        }
                    default:
                        {
                            return Color.DarkBlue;
                        }
                }
            }
        }
    }
}
