// Stands in for the phone's devices: the built-in barcode scanner and the Bluetooth printers in range
// (LORDETOR_PRINTERS = "Name=Address;..."; what a printer receives lands in LORDETOR_PRINTER_DIR).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LordeTor.Services;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.Stubs.Phone
{
    /// <summary>The hardware scanner: raises OnBarcodeScanned from a background thread until Destroy.</summary>
    public sealed class ScannerStandIn : IScannerService
    {
        public event EventHandler<OnBarcodeScannedEventArgs> OnBarcodeScanned;

        public bool Released { get; private set; }

        public void Destroy() => Released = true;

        /// <summary>Reads a code; the reply line, or null when the scan was delivered.</summary>
        public string Scan(string code)
        {
            if (Released)
            {
                return "scan dropped: the scanner is released";
            }
            var args = new OnBarcodeScannedEventArgs { BarCodes = new List<ScannedBarCode> { new ScannedBarCode { Barcode = code, Symbology = "QR" } } };
            Phone.Trace("scan " + code + " to " + string.Join(", ", OnBarcodeScanned?.GetInvocationList().Select(d => d.Target?.GetType().Name) ?? Enumerable.Empty<string>()));
            Ui.DeviceBusy(true);
            Task.Run(() =>
            {
                try
                {
                    OnBarcodeScanned?.Invoke(this, args);
                }
                catch (Exception ex)
                {
                    Ui.Crashed?.Invoke(ex);
                }
                finally
                {
                    Ui.DeviceBusy(false);
                }
            });
            return null;
        }
    }

    /// <summary>Bluetooth: discovery of the printers in range and connections to them.</summary>
    public sealed class BluetoothStandIn : IConnectionManager
    {
        public const string DefaultPrinters = "ZQ520-Sklad=AC:3F:A4:10:20:30;ZQ630-Expedice=AC:3F:A4:40:50:60";

        /// <summary>The printers in range, (name, address), from LORDETOR_PRINTERS.</summary>
        public static List<(string Name, string Address)> PrintersInRange()
        {
            var setting = Environment.GetEnvironmentVariable("LORDETOR_PRINTERS") ?? DefaultPrinters;
            return setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split('=', 2, StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length == 2)
                .Select(parts => (parts[0], parts[1]))
                .ToList();
        }

        /// <summary>The file a printer's output is appended to, e.g. printers/AC-3F-A4-10-20-30.txt.</summary>
        public static string PrinterFile(string address)
        {
            var folder = Environment.GetEnvironmentVariable("LORDETOR_PRINTER_DIR");
            folder = string.IsNullOrEmpty(folder) ? Path.Combine(Directory.GetCurrentDirectory(), "printers") : folder;
            return Path.Combine(folder, address.Replace(':', '-') + ".txt");
        }

        public void FindBluetoothPrinters(DiscoveryHandler discoveryHandler)
        {
            Ui.DeviceBusy(true);
            Task.Run(() =>
            {
                try
                {
                    foreach (var (name, address) in PrintersInRange())
                    {
                        discoveryHandler.FoundPrinter(new DiscoveredPrinter(address, new Dictionary<string, string> { ["FRIENDLY_NAME"] = name, ["MAC_ADDRESS"] = address }));
                    }
                    discoveryHandler.DiscoveryFinished();
                }
                catch (Exception ex)
                {
                    Ui.Crashed?.Invoke(ex);
                }
                finally
                {
                    Ui.DeviceBusy(false);
                }
            });
        }

        public Connection GetBluetoothConnection(string macAddress) => new BluetoothConnection(macAddress);

        sealed class BluetoothConnection : Connection
        {
            readonly string address;

            public BluetoothConnection(string address)
            {
                this.address = address ?? "";
            }

            public bool Connected { get; private set; }

            public void Open()
            {
                if (!PrintersInRange().Any(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ConnectionException("Could not connect to device: no printer " + address + " in range");
                }
                Connected = true;
            }

            public void Close() => Connected = false;

            public void Write(byte[] data)
            {
                if (!Connected)
                {
                    throw new ConnectionException("The connection to " + address + " is not open");
                }
                var file = PrinterFile(address);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(data, 0, data.Length);
            }

            public override string ToString() => "BT:" + address;
        }
    }
}
