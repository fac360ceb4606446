/*
 * A scanned barcode, posted as JSON by ApiServices.PostBarcodeAsync and read back by
 * GetBarcodesAsync for barcodes that belong to no move.
 */
using System;

namespace LordeTor.Models
{
    public class BarcodeReaded
    {
        public int id { get; set; }
        public string barcode { get; set; }
        public DateTime created { get; set; }
        public string placeString { get; set; }
        public string deviceID { get; set; }
        public Guid? idMove { get; set; }
        public int Count { get; set; }
    }
}
