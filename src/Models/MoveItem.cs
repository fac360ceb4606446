/*
 * A move as the server's JSON gives it, and as ApiServices posts it back to create, print, close
 * or take over a move. BackColor is left out of the JSON and depends on idType alone: 1 gives dark
 * green, and any other value, unknown ones included, gives dark orange.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace LordeTor.Models
{
    public class MoveItem
    {
        public Guid idMove { get; set; }
        public int isOpen { get; set; }
        public int idType { get; set; }
        public int? idRoute { get; set; }
        public string descr { get; set; }
        public DateTime created { get; set; }
        public int PIN { get; set; }
        public string TypeName { get; set; }
        public string RouteName { get; set; }
        public string creatorName { get; set; }
        public string SetterName { get; set; }
        public string GetterName { get; set; }

        /// <summary>
        /// Inbound moves are green and outbound ones orange, as the buttons that create them.
        /// </summary>
        [JsonIgnore]
        public Color BackColor => idType == 1 ? Color.DarkGreen : Color.DarkOrange;
    }
}
