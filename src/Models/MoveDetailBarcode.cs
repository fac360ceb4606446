/*
 * A barcode of one move, as ApiServices.GetBarcodesByMoveAsync reads it from the server's JSON.
 */
using System;

namespace LordeTor.Models
{
    public class MoveDetailBarcode
    {
        public int id { get; set; }
        public string barcode { get; set; }
        public DateTime created { get; set; }
        public string boxName { get; set; }
    }
}
