/*
 * One package code; ApiServices.PostNewPackageCodesAsync sends a list of these as JSON.
 */
namespace LordeTor.Models
{
    public class PackageLogItem
    {
        public string barcode { get; set; }
        public int codeType { get; set; }
        public int state { get; set; }
        public string placeString { get; set; }
    }
}
