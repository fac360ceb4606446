/*
 * Shows the app version and build, and offers buttons that open web pages, switch the UI language,
 * or clear stored credentials and exit. A language button passes an English language name to
 * SetCulture. SetCulture finds the matching neutral culture and applies it to the thread and the
 * resource strings. It then saves the choice and rebuilds the shell so pages reload their text.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.ViewModels;
using LordeTor.Resources;

namespace LordeTor.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            lbVersion.Text = " " + VersionTracking.CurrentVersion + " - " + VersionTracking.CurrentBuild;


        }

        async void OnTruncateButtonClicked(object sender, EventArgs e)
        {
            await Launcher.OpenAsync("https://aka.ms/xamarin-quickstart");
        }

        private void btninfo_Clicked(object sender, EventArgs e)
        {
            // Saved token and login fields are blanked before quitting, so the next launch starts
            // with no stored credentials.
            Helpers.Settings.AccessToken = string.Empty;
            Helpers.Settings.Username = string.Empty;
            Helpers.Settings.Password = string.Empty;
            Application.Current.Quit();
            System.Environment.Exit(0);
        }

        private void OpenPackageURL_Clicked(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://garvario.solnera.example/GarvaRio.apk", BrowserLaunchMode.SystemPreferred);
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

        private void SetCulture(string culture)
        {
            var cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures).ToList();
            // Picks the first neutral culture whose EnglishName contains the given word, using a
            // case-sensitive substring match; First throws if none matches.
            var cultureInfo = cultures.Where(element => element.EnglishName.Contains(culture)).First();
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
            AppResources.Culture = cultureInfo;
            // Stores the English name, not a culture code.
            Helpers.Settings.CultureName = culture;
            // A new AppShell recreates the pages so they read strings in the new culture.
            Application.Current.MainPage = new AppShell();

        }
    }
}
