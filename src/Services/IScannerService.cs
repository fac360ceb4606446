/*
 * A scanner implementation raises OnBarcodeScanned with a list of scanned codes, each holding its
 * text and symbology name; Destroy is the contract's only other member.
 */
using System;
using System.Collections.Generic;

namespace LordeTor.Services
{
    /// <summary>
    /// The device's built-in barcode scanner.
    /// </summary>
    public interface IScannerService
    {
        event EventHandler<OnBarcodeScannedEventArgs> OnBarcodeScanned;

        void Destroy();
    }

    public class OnBarcodeScannedEventArgs : EventArgs
    {
        public List<ScannedBarCode> BarCodes { get; set; }
    }

    public class ScannedBarCode
    {
        public string Barcode { get; set; }
        public string Symbology { get; set; }
    }
}
