/*
 * A page that sets only its title and has no content.
 */
using Xamarin.Forms;

namespace LordeTor.Views
{
    public class NFCPage : ContentPage
    {
        public NFCPage()
        {
            Title = "NFC reader";
        }
    }
}
