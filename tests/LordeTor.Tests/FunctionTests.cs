using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using LordeTor.Helpers;
using LordeTor.Resources;
using LordeTor.Views.Print;
using Xunit;

namespace LordeTor.Tests
{
    /// <summary>J17–J21, J24, J25, J27, J28: take over, printer, inventory, one-time code, test error, QR page, virtual boxes, test label, NFC.</summary>
    public class FunctionTests : JobTest
    {
        [Fact]
        public void J17_AcceptPackages_TakesTheMoveOverAsInbound()
        {
            // NewMove makes a type 0 move on route 2 holding two BOX codes and one crate code;
            // that route is the one shown as Praha - Ostrava.
            StartLoggedIn();
            var move = NewMove(0, 2, "BOX1", "BOX2", "CRT1");
            Tap(AppResources.Main_Inbound);
            // The camera command hands the move's id to the scanner, the same text the move's QR
            // page encodes. The page then switches the type picker to Inbound and builds the
            // description from the direction, the route name and today's date.
            Do("camera " + move.idMove);
            Assert.Contains("picker \"" + AppResources.NewOut_InpMove + "\": Outbound | [Inbound]\n", Screen);
            Assert.Contains("entry \"" + AppResources.NewOut_InpDesc + "\" = \"Inbound Praha - Ostrava " + DateTime.Today.ToString("dd.MM.yyyy") + "\"", Screen);
            Do("tab 1");
            // The two BOX codes count as Box 2 and CRT1 as Crate 1, so the counts come from the
            // move being taken over.
            Assert.Contains("0) Box | 2\n     1) Pallet | 0\n     2) Crate | 1\n", Screen);
            Do("tab 0");
            Tap("Převzít obaly");
            Answer("Yes");
            Assert.StartsWith("== StartPage", Screen);
            // Single() also proves the original move no longer appears among this user's open
            // moves. The id check shows the take-over creates a new move, and type 1 is the
            // inbound type.
            var taken = Api.GetMoveListOpen(Settings.AccessToken).Result.Single();
            Assert.NotEqual(move.idMove, taken.idMove);
            Assert.Equal(1, taken.idType);
            Assert.Equal(3, Api.GetBarcodesByMoveAsync(Settings.AccessToken, taken.idMove).Result.Count);
        }

        [Fact]
        public void J17_AcceptPackages_CodeThatIsNoMoveAlerts()
        {
            StartLoggedIn();
            Tap(AppResources.Main_Inbound);
            Do("camera not-a-move");
            // A code that is not a move id gives the generic unknown-error alert and leaves the
            // page open.
            Assert.EndsWith("alert \"Err\": \"" + AppResources.Msg_ErrUnk + "\" [" + AppResources.Msg_Close + "]\n", Screen);
            Answer(AppResources.Msg_Close);
            // Picker index 1 is Inbound, so the direction can still be chosen by hand after the
            // failed scan.
            Do("pick " + Number(AppResources.NewOut_InpMove) + " 1");
            Assert.Contains("picker \"" + AppResources.NewOut_InpMove + "\": Outbound | [Inbound]\n", Screen);
        }

        [Fact]
        public void J18_ChoosePrinter_ByTapOrByScanningItsName()
        {
            StartLoggedIn();
            Tap(AppResources.PrtLb_GetPrt);
            // The two rows come from the LORDETOR_PRINTERS variable set in JobTest, in the order
            // given there.
            Assert.Contains("0) ZQ520-Sklad | AC:3F:A4:10:20:30\n     1) ZQ630-Expedice | AC:3F:A4:40:50:60\n", Screen);
            Select("list", 1);
            Assert.Equal(("ZQ630-Expedice", "AC:3F:A4:40:50:60"), (Settings.PrinterName, Settings.PrinterBTadress));
            Answer("OK");
            Assert.StartsWith("== StartPage", Screen);
            // Scanning a printer name on the start page changes nothing; a scan only chooses a
            // printer while the printer page is open.
            Do("scan ZQ520-Sklad");
            Assert.Equal("ZQ630-Expedice", Settings.PrinterName);
            Tap(AppResources.PrtLb_GetPrt);
            // A name that is not in the list gives an alert and the page stays open, so the next
            // scan can still choose.
            Do("scan ZQ999");
            Assert.EndsWith("alert \"Error\": \"Printer is not avaible\" [OK]\n", Screen);
            Answer("OK");
            Do("scan ZQ520-Sklad");
            Assert.StartsWith("== StartPage", Screen);
            Assert.Equal(("ZQ520-Sklad", "AC:3F:A4:10:20:30"), (Settings.PrinterName, Settings.PrinterBTadress));
        }

        [Fact]
        public void J19_PackageInventory_ScansTypedRowsAndSendsThem()
        {
            StartLoggedIn();
            Do("tab 2");
            Tap(AppResources.Func_LoadPack);
            // Scanning before a package type is chosen is rejected with the box-type error.
            Do("scan X1");
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrBoxType + "\" [OK]\n", Screen);
            Answer("OK");
            Select("collection", 0);
            Do("scan X1");
            Do("scan X2");
            Do("scan X3");
            // Rescanning X1 with row 2 (Crate) selected leaves Box at 2 and Crate at 1. The three
            // codes still add up to three, so each code is counted once, under the type it was
            // last scanned with.
            Select("collection", 2);
            Do("scan X1");
            Assert.Contains("0) Box | 2\n     1) Pallet | 0\n    *2) Crate | 1\n", Screen);
            Do("tab 1");
            Assert.Contains("0) X1 | 3  {More, Delete}\n     1) X2 | 1  {More, Delete}\n     2) X3 | 1  {More, Delete}\n", Screen);
            // Deleting row 1 removes X2, which drops the Box count from 2 to 1.
            Do("menu " + Find("list") + " 1 Delete");
            Do("tab 0");
            Assert.Contains("0) Box | 1\n", Screen);
            Tap("Uzavřít a odeslat");
            Assert.StartsWith("== EditMenuPage", Screen);
            // The sent inventory is read straight from the server's packages endpoint with the
            // same bearer token. X2 must be absent and X1 must come before X3.
            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("LORDETOR_API") + "/API/packages");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Settings.AccessToken);
            var sent = new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            Assert.Matches("X1.*X3", sent);
            Assert.DoesNotContain("X2", sent);
        }

        [Fact]
        public void J19_PackageInventory_KeepsTheRowsWhenTheServerFails()
        {
            StartLoggedIn();
            Do("tab 2");
            Tap(AppResources.Func_LoadPack);
            Select("collection", 0);
            Do("scan X1");
            // An invalid token makes the send fail with Msg_ErrSend while the server is still up.
            // After that the server process is killed, so the same alert is also checked for an
            // unreachable server.
            Settings.AccessToken = "expired";
            Tap("Uzavřít a odeslat");
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrSend + "\" [OK]\n", Screen);
            Answer("OK");
            Server.Kill();
            Server.WaitForExit();
            Tap("Uzavřít a odeslat");
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrSend + "\" [OK]\n", Screen);
            Answer("OK");
            Do("tab 1");
            Assert.StartsWith("== InventoryPage", Screen);
            Assert.Contains("0) X1 | 1  {More, Delete}\n", Screen);
            // A new phone starts while the server is still down; opening the inventory then fails
            // with the unknown-error alert instead of the send error.
            Start();
            Do("tab 2");
            Tap(AppResources.Func_LoadPack);
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrUnk + "\" [OK]\n", Screen);
        }

        [Fact]
        public void J20_OneTimeCode_ShowsPinAndQrForTwentySeconds()
        {
            StartLoggedIn();
            Do("tab 2");
            Tap(AppResources.Func_GenQr);
            // The QR text is JSON holding the numeric Pin and the user name. The captured digits
            // must also appear as the visible label.
            var pin = System.Text.RegularExpressions.Regex.Match(Screen, "qr \"\\{\"Pin\":(\\d+),\"userName\":\"novak\"").Groups[1].Value;
            Assert.Contains("label \"" + pin + "\"", Screen);
            Assert.Contains("progress ", Screen);
            // 21 seconds is just past the 20-second lifetime, so both the QR and the PIN label
            // must be gone.
            Do("wait 21");
            Assert.DoesNotContain("qr ", Screen);
            Assert.DoesNotContain(pin, Screen);
            Tap(AppResources.Func_GenQr);
            Tap(AppResources.Func_HideQr);
            // Two seconds is well inside the lifetime, so the QR can only have disappeared because
            // of the hide button.
            Do("wait 2");
            Assert.DoesNotContain("qr ", Screen);
        }

        [Fact]
        public void J21_TestError_IsReportedByTheCrashReporter()
        {
            StartLoggedIn();
            Do("tab 2");
            Assert.Contains("Crash report: Microsoft.AppCenter.Crashes.TestCrashException", Console(() => Tap(AppResources.Func_GenErr)));
        }

        [Fact]
        public void J24_QrScannerPage_SendsTheCodeWithPlaceAndDevice()
        {
            StartLoggedIn();
            Do("goto MainPage");
            // The main page shows a fixed QR text before anything is scanned.
            Assert.Contains("qr \"112233445566\"", Screen);
            Tap("Skenuj");
            Do("camera BOX5");
            Tap("BOX5");
            // The camera shows BOX5 as a button, and tapping it sends the code and lists it as row
            // 0.
            Assert.Matches("list\n +0\\) BOX5 \\| ", Screen);
            var sent = Api.GetBarcodesAsync(Settings.AccessToken).Result.Single();
            // The place comes from LORDETOR_LOCATION set in JobTest, and the device id only has to
            // be non-empty.
            Assert.Equal("49.19,16.61", sent.placeString);
            Assert.False(string.IsNullOrEmpty(sent.deviceID));
        }

        [Fact]
        public void J25_VirtualBoxes_SendsTypeAndScansAndDeletes()
        {
            StartLoggedIn();
            Do("goto VirtualBoxPage");
            // Row 1 of the type collection is Pallet. After the refresh the counts show one Pallet
            // and one Crate, and the list holds CRT4 followed by a PAL row.
            Select("collection", 1);
            Do("scan CRT4");
            Do("refresh " + Find("refresh"));
            Assert.Contains("0) Box | 0\n     1) Pallet | 1\n     2) Crate | 1\n", Screen);
            Assert.Matches("0\\) CRT4 \\| [^\n]*\n +1\\) PAL \\| ", Screen);
            // Deleting row 0 removes CRT4 and leaves PAL as the only row.
            Do("menu " + Find("list") + " 0 Delete");
            Assert.Matches("list\n +0\\) PAL \\| [^\n]*\n$", Screen);
        }

        [Fact]
        public void J27_TestLabel_ReachesThePrinter()
        {
            StartLoggedIn();
            Tap(AppResources.PrtLb_GetPrt);
            // CurrentPage is the printer page opened by the tap. PrintTestLabel is called through
            // Phone.OnUi so that it runs on the phone's UI thread.
            var view = (DiscoveryPrinterView)Phone.CurrentPage;
            Phone.OnUi(() => view.PrintTestLabel(DiscoveryPrinterView.ConnectionType.Bluetooth, "AC:3F:A4:40:50:60"));
            Assert.Contains("^FDMM,Ac7c3d81b-539f-4bdc-b5b3-99a67f41f6bb^FS", File.ReadAllText(Path.Combine(Folder, "AC-3F-A4-40-50-60.txt")));
        }

        [Fact]
        public void J28_NfcPage_OpensFromTheMenu()
        {
            StartLoggedIn();
            Do("goto MenuPage");
            Tap("NFC reader");
            Assert.StartsWith("== NFCPage: NFC reader ==", Screen);
        }
    }
}
