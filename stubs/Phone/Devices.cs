// Stands in for the phone's devices: the built-in barcode scanner and the Bluetooth printers in range
// (LORDETOR_PRINTERS = "Name=Address;..."; what a printer receives is appended to a file per printer
// in LORDETOR_PRINTER_DIR, default ./printers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LordeTor.Services;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;

namespace LordeTor.Stubs.Phone;

/// <summary>The hardware scanner: raises OnBarcodeScanned from a background thread, until Destroy.</summary>
public sealed class ScannerStandIn : IScannerService
{
    public event EventHandler<OnBarcodeScannedEventArgs> OnBarcodeScanned;

    public bool Released { get; private set; }

    public void Destroy() => Released = true;

    /// <summary>Reads a code; returns the reply line ("" when delivered).</summary>
    public string Scan(string code)
    {
        if (Released)
            return "scan dropped: the scanner is released";
        var args = new OnBarcodeScannedEventArgs { BarCodes = new List<ScannedBarCode> { new ScannedBarCode { Barcode = code, Symbology = "QR" } } };
        Devices.InBackground(() => OnBarcodeScanned?.Invoke(this, args));
        return "";
    }
}

/// <summary>Bluetooth: discovery of the printers in range and connections to them.</summary>
public sealed class BluetoothStandIn : IConnectionManager
{
    public void FindBluetoothPrinters(DiscoveryHandler discoveryHandler) => Devices.InBackground(() =>
    {
        foreach (var (name, address) in Devices.PrintersInRange())
            discoveryHandler.FoundPrinter(new DiscoveredPrinter(address, new Dictionary<string, string> { ["FRIENDLY_NAME"] = name }));
        discoveryHandler.DiscoveryFinished();
    });

    public Connection GetBluetoothConnection(string macAddress) => new BluetoothConnection(macAddress ?? "");

    sealed class BluetoothConnection : Connection
    {
        readonly string address;

        public BluetoothConnection(string address) => this.address = address;

        public bool Connected { get; private set; }

        public void Open()
        {
            if (!Devices.PrintersInRange().Any(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase)))
                throw new ConnectionException("Could not connect to device: no printer " + address + " in range");
            Connected = true;
        }

        public void Close() => Connected = false;

        public void Write(byte[] data)
        {
            if (!Connected)
                throw new ConnectionException("The connection to " + address + " is not open");
            var file = Devices.PrinterFile(address);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using var stream = new FileStream(file, FileMode.Append);
            stream.Write(data, 0, data.Length);
        }

        public override string ToString() => "BT:" + address;
    }
}

public static class Devices
{
    /// <summary>The printers in range, from LORDETOR_PRINTERS.</summary>
    public static List<(string Name, string Address)> PrintersInRange() =>
        (Environment.GetEnvironmentVariable("LORDETOR_PRINTERS") ?? "ZQ520-Sklad=AC:3F:A4:10:20:30;ZQ630-Expedice=AC:3F:A4:40:50:60")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2)
            .Select(parts => (parts[0], parts[1]))
            .ToList();

    /// <summary>The file a printer's output is appended to, e.g. printers/AC-3F-A4-10-20-30.txt.</summary>
    public static string PrinterFile(string address)
    {
        var folder = Environment.GetEnvironmentVariable("LORDETOR_PRINTER_DIR");
        return Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Directory.GetCurrentDirectory(), "printers") : folder, address.Replace(':', '-') + ".txt");
    }

    /// <summary>Runs a device's callback on a thread-pool thread, as the device's own thread would.</summary>
    internal static void InBackground(Action work)
    {
        Ui.Background(1);
        Task.Run(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Ui.Crashed?.Invoke(ex);
            }
            finally
            {
                Ui.Background(-1);
            }
        });
    }
}
