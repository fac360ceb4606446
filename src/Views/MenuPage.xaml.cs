/*
 * Code-behind for the menu page, whose button handler opens a new NFCPage.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        public MenuPage()
        {
            InitializeComponent();
        }

        public async void Button_Clicked_RunNFCAsync(object sender, EventArgs e)
        {
            NFCPage nfcPage = new NFCPage();
            // A modal push shows the NFC page over the whole navigation stack rather than as
            // another pushed step.
            await Navigation.PushModalAsync(nfcPage);
        }
    }
}
