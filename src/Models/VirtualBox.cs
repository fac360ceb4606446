/*
 * A box type and its count, as ApiServices reads it; PrintManager's label gets one line for each
 * box whose Count is above zero.
 */
namespace LordeTor.Models
{
    public class VirtualBox
    {
        public int type { get; set; }
        public string barcode { get; set; }
        public string boxName { get; set; }
        public string descr { get; set; }
        public string picture { get; set; }
        public bool isEditable { get; set; }
        public int? maxPcs { get; set; }
        public int Count { get; set; }
    }
}
