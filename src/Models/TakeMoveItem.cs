/*
 * The JSON body that ApiServices.TakeOverMoveItem posts, naming the existing move and the new
 * move's id.
 */
using System;

namespace LordeTor.Models
{
    public class TakeMoveItem
    {
        public Guid IdMove { get; set; }
        public Guid IdMoveNew { get; set; }
        public string PlaceString { get; set; }
        public string Descr { get; set; }
        public int idType { get; set; }
    }
}
