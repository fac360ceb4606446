/*
 * Lets the user choose a label printer from a list filled by Bluetooth discovery, either by
 * tapping an entry or by scanning a barcode that matches a found device name. The choice is stored
 * as a name and address pair in Settings, and then the page is popped. Discovery runs once from
 * the constructor and again from the button. Each run empties the shared discoveredPrinters
 * collection, and the nested handler adds results to it on the main thread. The scanner event is
 * subscribed in the constructor and removed in OnDisappearing. A separate path opens a TCP or
 * Bluetooth connection and sends a fixed test label.
 */
using System;
using System.Linq;
using System.Text;
using Plugin.SimpleAudioPlayer;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LordeTor.Services;
using LordeTor.Services.Models;
using System.Collections.ObjectModel;
using LordeTor.Resources;
using LordeTor.Helpers;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer;
using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.Views.Print
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiscoveryPrinterView : ContentPage
    {
        /// <summary>
        /// Set to the first code of each scan that carries one, before the printer lookup, so it
        /// keeps the text even when no printer matches.
        /// </summary>
        public string ScannedBarcodeText { get; private set; }
        private IScannerService _scannerService;

        public enum ConnectionType
        {
            Network,
            Bluetooth
        }

        /// <summary>
        /// Bound as the list's ItemsSource in the constructor, so adding or clearing here updates
        /// the list directly; it is emptied before each discovery run and filled through
        /// FoundPrinter.
        /// </summary>
        ObservableCollection<DiscoveredPrinterClass> discoveredPrinters = new ObservableCollection<DiscoveredPrinterClass>();

        public DiscoveryPrinterView(IScannerService scannerService)
        {
            InitializeComponent();

            DiscoveredPrintersListView.ItemsSource = discoveredPrinters;

            _scannerService = scannerService;
            // Scans arriving while the page is shown select printers from the current list, and
            // the unsubscribe in OnDisappearing pairs with this line.
            _scannerService.OnBarcodeScanned += _scannerService_OnBarcodeScanned;

            // Starts the first discovery right away, so the list fills without a button press.
            CheckScannedPrinter();
        }

        protected override void OnDisappearing()
        {
            // The page is made anew each time it opens, so it leaves the scanner once it closes.
            _scannerService.OnBarcodeScanned -= _scannerService_OnBarcodeScanned;
            base.OnDisappearing();
        }

        public void _scannerService_OnBarcodeScanned(object sender, OnBarcodeScannedEventArgs e)
        {
            // The lookup reads the UI-bound collection and then shows alerts or navigates, so the
            // whole handler is queued to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Only the first code of a scan is used; a null event, a null list or an empty
                    // list ends the handler without an alert.
                    ScannedBarCode scannedBarCode = e?.BarCodes?.FirstOrDefault();
                    if (scannedBarCode == null)
                    {
                        return;
                    }

                    string searchCode = scannedBarCode.Barcode;

                    ScannedBarcodeText = searchCode;
                    Console.WriteLine("Získávám BARCODE: "+searchCode);

                    // Matching is an exact, case-sensitive comparison of barcode text with device
                    // name, so a scan of "PRN01" picks only a printer whose DeviceName is exactly
                    // "PRN01"; if names repeat, the first one in the list wins.
                    var printer = discoveredPrinters.Where(c => c.DeviceName == searchCode).FirstOrDefault();
                    if (printer != null)
                    {
                        // Stores the same name and address pair that a list selection stores, then
                        // returns to the previous page.
                        Settings.PrinterName = printer.DeviceName;
                        Settings.PrinterBTadress = printer.Address;
                        Application.Current.MainPage.Navigation.PopAsync();
                    }
                    else
                    {
                        // A scan with no match keeps the page open, so the printer must already
                        // have been found by discovery.
                        DisplayAlert(AppResources.Msg_Err, "Printer is not avaible", "OK");
                    }
                }
                catch (Exception ex)
                {
                    DisplayAlert(AppResources.Msg_Err, ex.Message, "OK");
                }
            });
        }

        private void CheckScannedPrinter()
        {
            DiscoverPrinters();
        }

        /// <summary>
        /// Provede aktualizaci seznamu nalezených tiskáren
        /// </summary>
        private void DiscoverPrinters()
        {
            try
            {
                // Clearing first makes a rerun replace the list instead of adding second copies of
                // printers found earlier.
                ClearDiscoveredPrinters();

                var discoveryHandler = new DiscoveryHandlerImplementation(this);

                try
                {
                    // Discovery goes through the platform's IConnectionManager, and its results
                    // come back through the handler's FoundPrinter, DiscoveryError and
                    // DiscoveryFinished callbacks.
                    DependencyService.Get<IConnectionManager>()
                        .FindBluetoothPrinters(discoveryHandler);
                }
                catch (NotImplementedException)
                {
                    // A platform without Bluetooth discovery reports it with
                    // NotImplementedException, which becomes this alert instead of reaching the
                    // general handler below.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Error", "Bluetooth discovery not supported on this platform", "OK");
                    });
                }
                finally
                {
                    // Re-enables the list whether or not discovery could start; DiscoveryFinished
                    // also re-enables it when the search ends.
                    this.SetInputEnabled(true);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one from clearing the list, is shown as an alert
                // with its message.
                DisplayAlert(AppResources.Msg_Err, ex.Message, "OK");
            }
        }

        private void ButtonNacist_Clicked(object sender, EventArgs e)
        {
            DiscoverPrinters();
        }

        private void DiscoveredPrintersListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The selection is read from the list itself; it is null when the selection is
            // cleared, and then nothing is stored.
            object selectedItem = DiscoveredPrintersListView.SelectedItem;
            if (selectedItem != null)
            {
                DiscoveredPrinterClass printer = (DiscoveredPrinterClass)selectedItem;

                Dictionary<string, string> discoveryDataMap = printer.DiscoveryDataMap;

                StringBuilder stringBuilder = new StringBuilder();
                // Each discovery attribute becomes one "key: value" line in the builder.
                foreach (string attribute in discoveryDataMap.Keys)
                {
                    stringBuilder.AppendLine(attribute + ": " + discoveryDataMap[attribute]);
                }
                // Same name and address pair as a barcode match; the success alert is shown and
                // the page is popped right after.
                Settings.PrinterName = printer.DeviceName;
                Settings.PrinterBTadress = printer.Address;
                SetInputEnabled(true);
                DisplayAlert(AppResources.Msg_Succ, "Tiskárna byla nastavena.", "OK");
                Application.Current.MainPage.Navigation.PopAsync();
            }
        }

        private void ClearDiscoveredPrinters()
        {
            try
            {
                discoveredPrinters.Clear(); // dotyk ui thread
            }
            catch (NotImplementedException)
            {
                discoveredPrinters.Clear();
            }
        }

        /// <summary>
        /// Sets the user input enabled or disabled to prevent requests
        /// while fetching data
        /// </summary>
        /// <param name="enabled">True for enabled, false for disabled</param>
        private void SetInputEnabled(bool enabled)
        {
            // Posted to the main thread so discovery callbacks and connection code can call it;
            // the change takes effect when the queued action runs, not when this method returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.DiscoveredPrintersListView.IsEnabled = enabled;
            });
        }

        /// <summary>
        /// Prints a hard coded sample label with given connection type and address
        /// </summary>
        /// <param name="connectionType">Type of connection to the target printer</param>
        /// <param name="macAdress">Address of target printer</param>
        public void PrintTestLabel(ConnectionType connectionType, string macAdress)
        {
            // The list stays disabled while the connection is set up; the early-return paths below
            // turn it back on.
            SetInputEnabled(false);  // konflikt uživatelského vstupu

            Connection thePrinterConn = null;
            try
            {
                // CreateConnection throws for an unparsable port, an unsupported Bluetooth
                // platform or a missing type; each case becomes an alert and an early return.
                thePrinterConn = CreateConnection(connectionType, macAdress);
            }
            catch (Exception e)
            {
                DisplayAlert("Error", e.Message, "OK");
                SetInputEnabled(true);
                return;
            }

            // A null connection ends the method quietly, without an alert.
            if (thePrinterConn == null)
            {
                SetInputEnabled(true);
                return;
            }

            try
            {
                // Open the connection - physical connection is established here.
                thePrinterConn.Open();

                // The label is ZPL text, opened by ^XA and closed by ^XZ, and is sent as it
                // stands; its positions and field data are fixed.
                string testLabel = "^XA" + "\r\n" +
                                    "                                            ^FO50,50" + "\r\n" +
                                    "                                            ^BQN,2,5" + "\r\n" +
                                    "                                            ^FDMM,Ac7c3d81b-539f-4bdc-b5b3-99a67f41f6bb^FS" + "\r\n" +
                                    "                                            ^FO236,50^A0,N,50,35^FDBOX: 66^FS" + "\r\n" +
                                    "                                            ^FO236,120^A0,N,50,35^FDPAL: 20^FS" + "\r\n" +
                                    "                                            ^FO20,212^A0,N,120,50^FDHUL>L001^FS" + "\r\n" +
                                    "                                            ^XZ";

                // Both factory calls take the connection after Open; the second result is cast to
                // ToolsUtil to reach SendCommand, which sends the raw label text.
                ZebraPrinter printer = ZebraPrinterFactory.GetInstance(thePrinterConn);
                var dLanguage = printer.PrinterControlLanguage;
                var tools = (ToolsUtil)ZebraPrinterFactory.GetInstance(thePrinterConn);

                tools.SendCommand(testLabel);
            }
            catch (Exception e)
            {
                DisplayAlert("Error", e.Message, "OK");
            }
            finally
            {
                // Close the connection to release resources.
                try
                {
                    // Close runs even after a send error, and a ConnectionException from it is
                    // swallowed so it cannot hide the alert already shown.
                    if (thePrinterConn != null)
                    {
                        thePrinterConn.Close();
                    }
                }
                catch (Zebra.Sdk.Comm.ConnectionException)
                {
                }
            }
        }

        /// <summary>
        /// Tries to create a Connection based on the given connection type
        /// </summary>
        /// <returns>A new Connection instance</returns>
        private Connection CreateConnection(ConnectionType connectionType, string macAddress = "", string portNumber = "9100")
        {
            Connection connection;
            // For Network the address is used as the TCP host; with the default portNumber "9100"
            // the connection goes to port 9100.
            if (connectionType == ConnectionType.Network)
            {
                connection = new TcpConnection(macAddress, this.GetPortNumber(portNumber));
            }
            else if (connectionType == ConnectionType.Bluetooth)
            {
                try
                {
                    connection = DependencyService.Get<IConnectionManager>().GetBluetoothConnection(macAddress);
                }
                catch (NotImplementedException)
                {
                    // Rethrown with a plainer message, which PrintTestLabel shows in its alert.
                    throw new NotImplementedException("Bluetooth connection not supported on this platform");
                }
            }
            else
            {
                // Reached only by an enum value outside the two declared members.
                throw new ArgumentNullException("No connection type selected");
            }
            return connection;
        }

        /// <summary>
        /// Gets the port number from a string or returns the default port if no port number is given.
        /// </summary>
        /// <param name="portNumberString">Port number as string</param>
        /// <returns>The specified port number or 9100 if no port number is given</returns>
        private int GetPortNumber(string portNumberString)
        {
            int portNumber;
            // Null or blank input falls back to 9100 and "9101" gives 9101; "91a" or a value
            // beyond the int range raises ArgumentException, which replaces the parse error.
            if (!string.IsNullOrWhiteSpace(portNumberString))
            {
                try
                {
                    portNumber = int.Parse(portNumberString);
                }
                catch (Exception)
                {
                    throw new ArgumentException("Port number must be an integer");
                }
            }
            else
            {
                portNumber = 9100;
            }
            return portNumber;
        }
         
        /// <summary>
        /// Carries discovery callbacks back to the page, and each callback posts its work to the
        /// main thread because it touches the page's alerts, list or collection.
        /// </summary>
        class DiscoveryHandlerImplementation : DiscoveryHandler
        {
            private DiscoveryPrinterView discoveryPage;
            public DiscoveryHandlerImplementation(DiscoveryPrinterView discoveryPage)
            {
                this.discoveryPage = discoveryPage;
            }

            public void DiscoveryError(string message)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await discoveryPage.DisplayAlert("Discovery Error", message, "OK");
                });
            }

            public void DiscoveryFinished()
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // SetInputEnabled queues its own main-thread action, so the list is enabled
                    // one queued step after this runs.
                    discoveryPage.SetInputEnabled(true);
                });
            }

            public void FoundPrinter(DiscoveredPrinter printer)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Wraps each found printer in DiscoveredPrinterClass, whose DeviceName and
                    // Address are what the scan and selection handlers store.
                    discoveryPage.discoveredPrinters.Add(new DiscoveredPrinterClass(printer));
                });
            }
        }
    }
}
