/*
 * A one-time PIN from ApiServices.CreateOTcode, with its owner, creation time and expiry.
 */
using System;

namespace LordeTor.Models
{
    public class OTcodeItem
    {
        public int? Pin { get; set; }
        public string userName { get; set; }
        public DateTime created { get; set; }
        public DateTime expiration { get; set; }
    }
}
