/*
 * Sets the UI culture from the saved culture name, then picks the first page from saved login
 * data. The Shell is shown directly only when a stored token stays valid more than an hour ahead;
 * otherwise the login page is shown. Going to sleep tears down the shared scanner and ends the
 * process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using LordeTor.Helpers;
using LordeTor.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using LordeTor.Views;
using LordeTor.ViewModels;
using LordeTor.Services;

namespace LordeTor
{
    public partial class App : Application
    {
        public static String FolderPath { get; private set; }
        /// <summary>
        /// Static and publicly settable, so it is assigned from outside this class; the constructor
        /// hands it to LoginViewModel, and OnSleep destroys it.
        /// </summary>
        public static IScannerService Scanner { get; set; }

        public App()
        {
            var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            // Takes the first neutral culture whose English name contains Settings.CultureName,
            // e.g. "Czech" matches Czech; First throws if nothing matches.
            var culture = cultures.ToList().Where(element => element.EnglishName.Contains(Settings.CultureName)).First();

            // Setting both the thread and AppResources before InitializeComponent makes strings
            // read later through AppResources use this culture.
            Thread.CurrentThread.CurrentUICulture = culture;
            AppResources.Culture = culture;

            InitializeComponent();

            FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            VersionTracking.Track();

            SetMainPage();
        }
        
        private void SetMainPage()
        {
            if (Settings.AccessToken != null && Settings.AccessToken != "")
            {
                // Refreshes a token that is already expired or expires within the next hour, e.g.
                // expiry 10:30 UTC, now 09:45: 10:45 is later, so it logs in again.
                if (Settings.AccessTokenExpirationDate < DateTime.UtcNow.AddHours(1))
                {
                    // The login page stays until the new login shows the Shell.
                    MainPage = new NavigationPage(new LoginPage());
                    // Runs the login command at once with the shared Scanner, without waiting for
                    // user input.
                    var login = new LoginViewModel(Scanner);
                    login.LoginCommand.Execute(null);
                }
                else
                {
                    MainPage = new AppShell();
                }
            }
            else if(!string.IsNullOrEmpty(Settings.Username) && !string.IsNullOrEmpty(Settings.Password))
            {
                MainPage = new NavigationPage(new LoginPage());
            }
            else
            {
                MainPage = new NavigationPage(new LoginPage());
            }
        }

        protected override void OnStart()
        {
            Microsoft.AppCenter.AppCenter.Start("android={app-secret};", typeof(Microsoft.AppCenter.Crashes.Crashes), typeof(Microsoft.AppCenter.Analytics.Analytics));
            base.OnStart();
        }

        protected override void OnSleep()
        {
            // The scanner is destroyed and cleared before the kill; since the process ends, the
            // next launch runs the constructor again instead of OnResume.
            Scanner.Destroy();
            Scanner = null;
            Process.GetCurrentProcess().Kill();
        }

        protected override void OnResume()
        {
        }
    }
}
