/*
 * A route from the server, as ApiServices.GetRoutes returns it.
 */
namespace LordeTor.Models
{
    public class RouteItem
    {
        public int id { get; set; }
        public int idBranch { get; set; }
        public string description { get; set; }
    }
}
