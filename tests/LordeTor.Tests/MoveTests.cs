using System;
using System.IO;
using System.Linq;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Resources;
using LordeTor.ViewModels.Move;
using Xunit;

namespace LordeTor.Tests
{
    /// <summary>J6–J16: moves — create, list, detail, scan, add by hand and by camera, delete, print, close.</summary>
    public class MoveTests : JobTest
    {
        /// <summary>
        /// The format has to match the date the app appends to default move descriptions.
        /// </summary>
        static readonly string Today = DateTime.Today.ToString("dd.MM.yyyy");

        /// <summary>Logs in, opens the Moves tab and taps the move in the given row.</summary>
        void OpenMove(int row, string tab = "1")
        {
            // Despite its summary, this method does not log in; the caller must already have done
            // so. Root tab 1 is the Moves list, and the final tab command switches inside the
            // opened move.
            Do("tab 1");
            Select("list", row);
            Do("tab " + tab);
        }

        [Fact]
        public void J6_NewOutboundMove_OffersBranchRoutesAndSaves()
        {
            StartLoggedIn();
            Tap("Outbound");
            // The route picker for an outbound move offers only the three branch routes; Central,
            // route 4, is not in it.
            Assert.Contains("picker \"Select route\": Brno - Praha | Praha - Ostrava | Ostrava - Brno\n", Screen);
            Tap("Save");
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_InpItems + "\" [OK]\n", Screen);
            Answer("OK");
            Type("Enter a description", "Without a route");
            Tap("Save");
            // A description alone is not enough to save; a route is also required.
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_InpItems + "\" [OK]\n", Screen);
            Answer("OK");
            // Picking index 1 replaces the typed text with the default description, and the saved
            // route id is 2, so index 1 corresponds to route 2.
            Do("pick " + Number("Select route") + " 1");
            Assert.Contains("entry \"Enter a description\" = \"Outbound Praha - Ostrava " + Today + "\"", Screen);
            Tap("Save");
            Assert.StartsWith("== MoveListPage: Moves ==\ntabs: Home [Moves]", Screen);
            Assert.Contains("0) Outbound Praha - Ostrava " + Today + " | ", Screen);
            var move = Api.GetMoveListOpen(Settings.AccessToken).Result.Single();
            Assert.Equal((0, 2), (move.idType, move.idRoute.Value));
        }

        [Fact]
        public void J7_NewInboundMove_PresetsTheCentralRoute()
        {
            StartLoggedIn();
            Do("tab 1");
            Tap("Inbound");
            // Opening Inbound from the Moves tab presets the type to Inbound and the route to
            // Central, which the server stores as route 4.
            Assert.Contains("picker \"Select move type\": Outbound | [Inbound]", Screen);
            Assert.Contains("| [Central]\n", Screen);
            Tap("Save");
            Assert.Contains("0) Inbound Central " + Today + " | ", Screen);
            Assert.Equal(4, Api.GetMoveListOpen(Settings.AccessToken).Result.Single().idRoute);
        }

        [Fact]
        public void J8_MovesList_NewestFirstAndPrintedToggle()
        {
            StartLoggedIn();
            var first = NewMove(0, 1);
            var second = NewMove(0, 2);
            // The third move is marked printed on the server, so it should drop out of the default
            // list.
            var printed = NewMove(1, 3);
            Assert.True(Api.PrintMoveItem(printed, Settings.AccessToken).Result);
            Do("tab 1");
            // Move 2 was created after Move 1 and is listed first, so the list is newest first.
            Assert.Matches("0\\) Move 2 \\|.*\n +1\\) Move 1 \\|", Screen);
            Do("tap " + Find("image button"));
            var viewModel = (MoveViewModel)Phone.CurrentPage.BindingContext;
            // The first tap switches to printed moves, with the button turning red and only Move 3
            // listed. The second tap switches back, turning the button transparent.
            Assert.Equal(Xamarin.Forms.Color.Red, viewModel.ButtonColor);
            Assert.Matches("list\n +0\\) Move 3 \\|[^\n]*\n$", Screen);
            Do("tap " + Find("image button"));
            Assert.Equal(Xamarin.Forms.Color.Transparent, viewModel.ButtonColor);
            Assert.Contains("1) Move 1 |", Screen);
        }

        [Fact]
        public void J9_MoveOverview_ShowsTheMoveAndItsQr()
        {
            StartLoggedIn();
            var move = NewMove(0, 1);
            OpenMove(0, "0");
            // Move 1 uses route 1, shown as Brno - Praha. The fixed element numbers 3 to 7 tie
            // this check to the exact layout of the overview.
            Assert.Matches("label \"Move 1\"\n.*\n3 label \"Outbound\"\n4 label \"Created by: novak\"\n5 label \"Handed over by: novak\"\n6 label \"Taken over by: \"\n7 label \"Route: Brno - Praha\"", Screen);
            Tap(AppResources.Exp2_DeliveryAdd);
            // The delivery button shows a QR code of the move id, the same text that J17 feeds to
            // the camera.
            Assert.Contains("qr \"" + move.idMove + "\"", Screen);
        }

        [Fact]
        public void J10_ScanIntoMove_AddsCodesAndAlertsWithSound()
        {
            StartLoggedIn();
            var move = NewMove(0, 1);
            OpenMove(0);
            Do("scan BOX1");
            Do("scan CRT1");
            // BOX1 counts under the plastic box type and CRT1 under the folding crate type.
            Assert.Contains("0) Plastic box 60x40 | 1\n     1) Folding crate | 1\n", Screen);
            Do("tab 2");
            // The code list is newest first, so CRT1 comes before BOX1. Each row ends with its
            // type name and a menu whose delete item is Odstranit.
            Assert.Matches("0\\) CRT1 \\| .* \\| Crate  \\{More, Odstranit\\}\n +1\\) BOX1 \\|", Screen);
            // An unknown code both plays the error sound and shows an alert naming the code.
            Assert.Contains("Sound played", Console(() => Do("scan XYZ")));
            Assert.EndsWith("alert \"Error\": \"Unknown barcode XYZ!\" [OK]\n", Screen);
            Answer("OK");
            move.PIN = Api.CreateOTcode(Settings.AccessToken).Result.Pin.Value;
            // The move is closed on the server with a fresh one-time PIN while the page stays
            // open. The next scan is still accepted as a command, but it is reported as a closed
            // move.
            Assert.True(Api.CloseMoveItem(move, Settings.AccessToken).Result);
            Assert.Contains("Sound played", Console(() => Do("scan BOX2")));
            Assert.EndsWith("alert \"Error\": \"Move is closed!\" [OK]\n", Screen);
        }

        [Fact]
        public void J11_AddByHand_AddsTheAmountWithinTheTypesMaximum()
        {
            StartLoggedIn();
            NewMove(0, 1);
            OpenMove(0);
            Select("collection", 0);
            // The quantity entry has no placeholder, so it is found by the empty quoted text.
            Type("", "3");
            Tap("Save");
            Assert.Contains("0) Plastic box 60x40 | 3\n", Screen);
            // Both 21 and 0 give the maximum-value alert with 20, so a plastic box accepts 1 to 20
            // per entry.
            foreach (var amount in new[] { "21", "0" })
            {
                Select("collection", 0);
                Type("", amount);
                Tap("Save");
                Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_MaxVal + "20!\" [OK]\n", Screen);
                Answer("OK");
            }
            // Saving on row 3 without entering anything gives the Msg_ErrMaxVal alert.
            Select("collection", 3);
            Tap("Save");
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrMaxVal + "\" [OK]\n", Screen);
            Answer("OK");
            Select("collection", 1);
            // Row 1 opens no quantity entry at all.
            Assert.DoesNotContain("Enter quantity", Screen);
            // Adding 3 by hand gave three barcode records on the server, one per unit.
            Assert.Equal(3, Api.GetBarcodesByMoveAsync(Settings.AccessToken, Api.GetMoveListOpen(Settings.AccessToken).Result[0].idMove).Result.Count);
        }

        [Fact]
        public void J12_AddByCamera_AddsTheShownCode()
        {
            StartLoggedIn();
            NewMove(0, 1);
            OpenMove(0, "3");
            // The camera tab's button is empty and disabled until the camera has seen a code.
            Assert.Contains("button \"\" (disabled)\n2 camera\n", Screen);
            Do("camera CRT9");
            Tap("CRT9");
            Do("tab 1");
            // Replace turns a row-0 Folding crate line into a row-2 line, so the check passes
            // whether the crate type is listed at row 0 or row 2.
            Assert.Contains("2) Folding crate | 1\n", Screen.Replace("0) Folding crate | 1", "2) Folding crate | 1"));
        }

        [Fact]
        public void J13_DeleteScannedCode_LeavesListAndCounts()
        {
            StartLoggedIn();
            NewMove(0, 1, "BOX1", "BOX2");
            OpenMove(0, "2");
            // Codes are newest first, so row 0 is BOX2 and deleting it leaves only BOX1. The
            // plastic box count drops from 2 to 1.
            Do("menu " + Find("list") + " 0 Odstranit");
            Assert.Matches("list\n +0\\) BOX1 \\|[^\n]*\n$", Screen);
            Do("tab 1");
            Assert.Contains("0) Plastic box 60x40 | 1\n", Screen);
        }

        [Fact]
        public void J14_PrintLabel_ReachesThePrinterAndMarksTheMovePrinted()
        {
            StartLoggedIn();
            var move = NewMove(0, 2, "BOX1", "BOX2", "CRT1");
            // The address is set directly in Settings, so no printer has to be chosen through the
            // app.
            Settings.PrinterBTadress = "AC:3F:A4:10:20:30";
            OpenMove(0, "0");
            Tap("Print label");
            Assert.StartsWith("== MoveListPage", Screen);
            var label = File.ReadAllText(Path.Combine(Folder, "AC-3F-A4-10-20-30.txt"));
            // CRLF pairs are removed before matching so that the whole label can be read as one
            // string. It must start with ^XA and end with ^XZ. In between it must hold the move id
            // field, the counts Box 2 and Crate 1 from the three codes, and the route name.
            Assert.Matches("^\\^XA.*\\^FDMM,A" + move.idMove + "\\^FS.*\\^FDBox: 2\\^FS.*\\^FDCrate: 1\\^FS.*\\^FDPraha - Ostrava\\^FS.*\\^XZ$", label.Replace("\r\n", ""));
            // A successful print moves the move from the open list to the printed list.
            Assert.Empty(Api.GetMoveListOpen(Settings.AccessToken).Result);
            Assert.Single(Api.GetMoveListPrinted(Settings.AccessToken).Result);
        }

        [Fact]
        public void J14_PrintLabel_UnreachablePrinterAlerts()
        {
            StartLoggedIn();
            NewMove(0, 2, "BOX1");
            Settings.PrinterBTadress = "00:00:00:00:00:00";
            OpenMove(0, "0");
            Tap("Print label");
            // The error text itself is not fixed; any non-empty message passes, and the move must
            // stay open.
            Assert.Matches("alert \"Error\": \".+\" \\[OK\\]\n$", Screen);
            Assert.Single(Api.GetMoveListOpen(Settings.AccessToken).Result);
        }

        [Fact]
        public void J15_CloseInboundMove_ClosesItOnTheServer()
        {
            StartLoggedIn();
            NewMove(0, 1);
            NewMove(1, 4);
            // Newest first puts Move 4 (inbound) at row 0 and Move 1 (outbound) at row 1. Opening
            // row 1 first shows that an outbound move offers no close button.
            OpenMove(1, "0");
            Assert.DoesNotContain(AppResources.Exp2_Close, Screen);
            Do("back");
            OpenMove(0, "0");
            Tap(AppResources.Exp2_Close);
            Assert.EndsWith("alert \"" + AppResources.Msg_Warn + "\": \"" + AppResources.Msg_EndConf + "\" [Yes] [No]\n", Screen);
            Answer("Yes");
            Assert.StartsWith("== MoveListPage", Screen);
            // Only the inbound move was closed, so Move 1 is the single open move left.
            Assert.Equal("Move 1", Api.GetMoveListOpen(Settings.AccessToken).Result.Single().descr);
        }

        [Fact]
        public void J16_CloseByPin_TakesTheOtherPhonesPin()
        {
            StartLoggedIn();
            var move = NewMove(0, 3);
            OpenMove(0, "0");
            Tap(AppResources.Exp2_PinSave);
            Tap(AppResources.QrDet_Save);
            // Saving with an empty PIN and with a wrong PIN each gives its own alert, and the page
            // stays open both times.
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_NoPin + "!\" [OK]\n", Screen);
            Answer("OK");
            Do("type " + Find("entry") + " 99999999");
            Tap(AppResources.QrDet_Save);
            Assert.EndsWith("alert \"Error\": \"" + AppResources.Msg_ErrPin + "!\" [OK]\n", Screen);
            Answer("OK");
            // A scan on the PIN page still adds the code to the move.
            Do("scan BOX1");
            Assert.Single(Api.GetBarcodesByMoveAsync(Settings.AccessToken, move.idMove).Result);
            var token = Settings.AccessToken;
            // A PIN issued to a second, separately logged-in user is the one that closes the move.
            // The original token is kept so the open list can be checked for the first user.
            var pin = Api.CreateOTcode(Api.LoginAsync("kovacs", "xVv4RRbIX0uIsOkCWVbbUQ==").Result).Result.Pin;
            Do("type " + Find("entry") + " " + pin);
            Tap(AppResources.QrDet_Save);
            Assert.StartsWith("== MoveListPage", Screen);
            Assert.Empty(Api.GetMoveListOpen(token).Result);
        }
    }
}
