/*
 * Shows the login values saved in Settings and offers two actions: deleting the server's barcode
 * data after a PIN prompt, and signing out. Signing out clears the shared Settings values and then
 * replaces the whole page stack with a login page.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Services;
using LordeTor.Views;

namespace LordeTor.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }

        /// <summary>
        /// Copies the stored values once, at construction. No property raises a change
        /// notification, so later changes to Settings do not show here.
        /// </summary>
        public AboutViewModel()
        {
            Username = Settings.Username;
            Password = Settings.Password;
            Token = Settings.AccessToken;
        }

        /// <summary>
        /// Each read of this property builds a new Command.
        /// </summary>
        public ICommand TruncateBarcodeCommand => new Command(async () => await TruncateDataAsync());

        public ICommand SignOutCommand => new Command(() => { SignOut(); });

        async Task TruncateDataAsync()
        {
            var result = await Application.Current.MainPage.DisplayPromptAsync("Success", "Zadejte pin pro odstranění", "Ok", "Cancel");
            // A null result means the prompt was cancelled. Any answer other than the exact text
            // "111" also does nothing and shows no message.
            if (result != null)
            {
                if (result =="111")
                {
                    await apiServices.PostBarcodeTruncateAsync(Settings.AccessToken);
                    await Application.Current.MainPage.DisplayAlert("Hotovo", "Data byla odstraněna", "OK");    
                }
            }
        }

        void SignOut()
        {
            // The values are cleared before MainPage is swapped. LoginViewModel reads these same
            // Settings, so the new login page starts with empty fields.
            Settings.AccessToken = string.Empty;
            Settings.Username = string.Empty;
            Settings.Password = string.Empty;
           
            Application.Current.MainPage = new NavigationPage(new LoginPage());

        }
    }
}
