/*
 * Signs the user in, either from typed credentials or from a scanned code that fills both username
 * and password with the same text. Scans arrive in two ways: the scanner service raises
 * ScanBarcodeEvent, which BarcodeReaderEvent handles, and the camera reader, shown through
 * isVisibleQR, delivers ZXing results to ScanCommandResult. On login the password is hashed with a
 * keyed HMAC-MD5 and sent with the username. A non-null token is stored together with the
 * credentials, and then the shell replaces the current page.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Resources;
using LordeTor.Services;
using LordeTor.Views;
using ZXing;

namespace LordeTor.ViewModels
{
    public class LoginViewModel : ScannerBaseViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public Result Result { get; set; }
        public bool isVisibleQR { get; set; }

        /// <summary>
        /// Prefills the fields from the last successful login. They are empty after sign-out, which
        /// clears these Settings.
        /// </summary>
        public LoginViewModel(IScannerService scannerService) : base(scannerService)
        {
            Username = Settings.Username;
            Password = Settings.Password;
            ScanBarcodeEvent += BarcodeReaderEvent;
            NotifyPropertyChanged("isVisibleQR");
        }

        /// <summary>
        /// Both fields take the scanned text. The notifications are needed because Username and
        /// Password are plain auto-properties that raise nothing themselves.
        /// </summary>
        public void BarcodeReaderEvent()
        {
            Username = ScannedBarcodeText;
            Password = ScannedBarcodeText;
            NotifyPropertyChanged("Username");
            NotifyPropertyChanged("Password");
        }

        public ICommand LoginCommand => new Command(async () =>
        {
            try
            {
                // Only the hash is sent, while Settings keeps the typed password for the next
                // prefill. A null token leaves the page unchanged and shows no message. Any
                // exception shows the generic error.
                var result = await apiServices.LoginAsync(Username, CreatePasswordHash(Password));
                if (result != null)
                {
                    Settings.AccessToken = result;
                    Settings.Username = Username;
                    Settings.Password = Password;
                    Application.Current.MainPage = new AppShell();
                }
            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Err", AppResources.Msg_ErrUnk, AppResources.Msg_Close);
            }
        });

        public ICommand OpenQRReaderCommand => new Command(() =>
        {
            isVisibleQR = true;
            NotifyPropertyChanged("isVisibleQR");
        });

        /// <summary>
        /// Hides the camera reader first, then copies Result.Text into both fields. A null result
        /// throws at Result.Text.
        /// </summary>
        public void ScanCommandResult(Result result)
        {
            Result = result;
            isVisibleQR = false;
            NotifyPropertyChanged("isVisibleQR");
            Username = Result.Text;
            Password = Result.Text;
            NotifyPropertyChanged("Username");
            NotifyPropertyChanged("Password");
        }

        /// <summary>
        /// Builds an HMAC-MD5 over the UTF-8 password bytes using a fixed UTF-8 key. The 16-byte
        /// digest becomes a 24-character Base64 string ending in "==". A null pass throws in
        /// GetBytes.
        /// </summary>
        public string CreatePasswordHash(string pass)
        {
            var key = Encoding.UTF8.GetBytes("<HMAC_KEY>");
            var inBytes = Encoding.UTF8.GetBytes(pass);
            var md5 = new HMACMD5(key);
            return Convert.ToBase64String(md5.ComputeHash(inBytes));
        }
    }
}
