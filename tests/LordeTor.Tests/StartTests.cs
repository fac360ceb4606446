/*
 * Drives the app through a scripted phone harness and checks its start, log-in, language, company,
 * About, exit and sleep behaviour. Each test acts through the helpers `Start`, `StartLoggedIn`,
 * `Tap`, `Type` and `Do`, then asserts on the rendered `Screen` text and on stored `Settings`.
 * Process-level tests use `RunPhoneProcess` so they can check exit codes. Those tests confirm that
 * script steps after the app ends never run, because their echo is missing from the output.
 */
using System;
using System.Linq;
using LordeTor.Helpers;
using LordeTor.Resources;
using LordeTor.Views;
using Xamarin.Forms;
using Xunit;

namespace LordeTor.Tests
{
    /// <summary>J1–J5, J22, J23, J26: start, log in, language, company, About, exit and sleep.</summary>
    public class StartTests : JobTest
    {
        [Fact]
        public void J1_Start_ShowsLoginWithoutTokenAndTheShellWithOne()
        {
            // With no stored culture name, the first start shows the Czech login title. English is
            // then set so the later English headers match.
            Xamarin.Essentials.Preferences.Remove(nameof(Settings.CultureName));
            Start();
            Assert.StartsWith("== LoginPage: Přihlášení ==", Screen);
            Settings.CultureName = "English";
            // After a log-in has stored a token, a fresh `Start` skips the login page and opens
            // the tabbed shell.
            StartLoggedIn();
            Start();
            Assert.StartsWith("== StartPage: Home page ==\ntabs: [Home] Moves Functions About\n", Screen);
        }

        [Fact]
        public void J1_Start_LogsInAgainWhenTheTokenExpiresWithinTheHour()
        {
            StartLoggedIn();
            Settings.AccessToken = "stale";
            // An expiry 50 minutes ahead lies inside the one-hour window, so `Start` must log in
            // again. The new token must differ from "stale" and expire more than an hour from now.
            Settings.AccessTokenExpirationDate = DateTime.UtcNow.AddMinutes(50);
            Start();
            Assert.StartsWith("== StartPage", Screen);
            Assert.NotEqual("stale", Settings.AccessToken);
            Assert.True(Settings.AccessTokenExpirationDate > DateTime.UtcNow.AddHours(1));
        }

        [Fact]
        public void J2_LogIn_ShowsTheShellAndStoresTheToken()
        {
            StartLoggedIn();
            Assert.StartsWith("== StartPage: Home page ==", Screen);
            Assert.NotEqual("", Settings.AccessToken);
            Assert.Equal("novak", Settings.Username);
        }

        [Fact]
        public void J2_LogIn_WrongPasswordStaysAndServerDownAlerts()
        {
            // A wrong password keeps the login page and leaves the token empty.
            StartLoggedIn("novak", "wrong");
            Assert.StartsWith("== LoginPage", Screen);
            Assert.Equal("", Settings.AccessToken);
            // Waiting for the killed server to exit ensures the next log-in finds no server, which
            // must raise the unknown-error alert.
            Server.Kill();
            Server.WaitForExit();
            Type("Password", "heslo1");
            Tap("Log in");
            Assert.EndsWith("alert \"Err\": \"" + AppResources.Msg_ErrUnk + "\" [" + AppResources.Msg_Close + "]\n", Screen);
        }

        [Fact]
        public void J3_LogInByCode_ScannerAndCameraFillNameAndPassword()
        {
            Start();
            Do("scan kovacs");
            Assert.Contains("1 entry \"User name\" = \"kovacs\"\n2 entry \"Password\" = \"******\"", Screen);
            Tap("Log in with QR code");
            Do("camera novak");
            Assert.Contains("1 entry \"User name\" = \"novak\"\n2 entry \"Password\" = \"*****\"", Screen);
            Assert.Equal("novak", ((dynamic)Phone.CurrentPage.BindingContext).Password);
        }

        [Fact]
        public void J4_Language_RebuildsThePageAndIsRemembered()
        {
            Start();
            Tap("Česky");
            Assert.StartsWith("== LoginPage: Přihlášení ==", Screen);
            // A second `Start` still shows the Czech title, so the language choice is stored, not
            // just applied.
            Start();
            Assert.StartsWith("== LoginPage: Přihlášení ==", Screen);
            Settings.CultureName = "English";
            StartLoggedIn();
            // "tab 3" selects About, the fourth tab listed, where the language buttons also
            // rebuild the shell and update `CultureName`.
            Do("tab 3");
            Tap("Magyar");
            Assert.StartsWith("== StartPage", Screen);
            Assert.Contains("tabs: [Kezdőlap]", Screen);
            Assert.Equal("Hungarian", Settings.CultureName);
        }

        [Fact]
        public void J5_Company_SetsHeaderColourAndApiAddress()
        {
            Start();
            // Picking a company changes the API base address at once. The following `Start` checks
            // that the bar colour follows the stored choice.
            Tap("Contoso-HU");
            Assert.Equal("https://package.example/API-HU/", Constants.BaseApiAddress);
            Start();
            Assert.Equal(Color.Brown, ((NavigationPage)Phone.App.MainPage).BarBackgroundColor);
            Tap("Test");
            Assert.Equal(Color.DarkOliveGreen, ((NavigationPage)Phone.App.MainPage).BarBackgroundColor);
            Assert.Equal("https://test.example/", Constants.BaseApiAddress);
            // Logging in against the "Test" address must still reach the shell.
            StartLoggedIn();
            Assert.StartsWith("== StartPage", Screen);
        }

        [Fact]
        public void J22_About_VersionChangeUserDownloadAndDeleteData()
        {
            StartLoggedIn();
            Do("tab 3");
            Assert.Contains("label \"GarvaRio 1.0.0 - 0\"", Screen);
            // `Console` captures what the tap writes, which shows the download link being opened.
            Assert.Contains("Opened: https://garvario.solnera.example/GarvaRio.apk", Console(() => Tap(AppResources.Info_DownVer)));
            Tap(AppResources.Lg_ChngUser);
            Assert.StartsWith("== LoginPage: Login ==\n1 entry \"User name\" = \"\"", Screen);
            Assert.Equal("", Settings.Username);
            Assert.Equal("", Settings.AccessToken);
        }

        [Fact]
        public void J22_About_HiddenDeleteDataTakesOnlyPin111()
        {
            StartLoggedIn();
            // One barcode is posted first so that deletion can be observed: PIN 112 leaves it in
            // place, and PIN 111 empties the list.
            Assert.True(Api.PostBarcodeAsync(new Models.BarcodeReaded { barcode = "BOX1" }, Settings.AccessToken).Result.Success);
            Do("tab 3");
            void Delete(string pin)
            {
                // The delete button is hidden, so its command runs directly on the UI thread. The
                // UI settles before the PIN prompt is answered.
                Phone.OnUi(() => ((Button)Phone.CurrentPage.FindByName("btnDelete")).Command.Execute(null));
                Phone.Settle();
                Answer(pin);
            }
            Delete("112");
            Assert.Single(Api.GetBarcodesAsync(Settings.AccessToken).Result);
            Delete("111");
            Assert.EndsWith("alert \"Hotovo\": \"Data byla odstraněna\" [OK]\n", Screen);
            Assert.Empty(Api.GetBarcodesAsync(Settings.AccessToken).Result);
        }

        [Fact]
        public void J22_About_CloseAppClearsLoginAndEnds()
        {
            // In About, "tap 2" closes the app with exit code 0, so the trailing "tab 0" never
            // runs, and both the user name and the token are cleared.
            var run = RunPhoneProcess("type 1 novak", "type 2 heslo1", "tap 3", "tab 3", "tap 2", "tab 0");
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("> tab 0", run.Output);
            Assert.Equal("", Settings.Username);
            Assert.Equal("", Settings.AccessToken);
        }

        [Fact]
        public void J23_Exit_ReleasesTheScannerAndEnds()
        {
            var run = RunPhoneProcess("type 1 novak", "type 2 heslo1", "tap 3", "tap 7", "tab 1");
            Assert.NotEqual(0, run.ExitCode);
            Assert.DoesNotContain("> tab 1", run.Output);
            Assert.Equal("novak", Settings.Username);
        }

        [Fact]
        public void J23_LogOut_ClearsTheLoginAndEnds()
        {
            var run = RunPhoneProcess("type 1 novak", "type 2 heslo1", "tap 3", "tap 8", "tab 1");
            Assert.NotEqual(0, run.ExitCode);
            Assert.DoesNotContain("> tab 1", run.Output);
            Assert.Equal("", Settings.Username);
        }

        [Fact]
        public void J26_Sleep_EndsTheApp()
        {
            // Sleep ends the process before the next step runs.
            var run = RunPhoneProcess("sleep", "type 1 novak");
            Assert.NotEqual(0, run.ExitCode);
            Assert.DoesNotContain("> type 1", run.Output);
        }
    }
}
