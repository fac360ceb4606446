/*
 * The server's answer to a posted barcode: a success flag and a message.
 */
namespace LordeTor.Services.Models
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
