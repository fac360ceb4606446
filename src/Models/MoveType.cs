/*
 * A move type's id and name, as the server's JSON carries them.
 */
namespace LordeTor.Models
{
    public class MoveType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
