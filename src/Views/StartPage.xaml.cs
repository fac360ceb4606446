/*
 * Code-behind for the start screen, which turns button taps into navigation or app shutdown. The
 * two add handlers open the same add page with a different move type. Printer selection hands the
 * app-wide scanner to the discovery page. Both exit handlers destroy that scanner before killing
 * the process.
 */
using System;
using System.Diagnostics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LordeTor.ViewModels;
using LordeTor.ViewModels.Move;
using LordeTor.Views.Print;
using LordeTor.Views.Move;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPage : ContentPage
    {
        
        public StartPage()
        {
            InitializeComponent();

            // Binds the page to a plain base view model, not a screen-specific one.
            this.BindingContext = new ViewModels.BaseViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        
        void AcceptPackageButton_Clicked(object sender, EventArgs e)
        {
            // The push is not awaited, so the handler returns before the modal page is shown.
            Navigation.PushModalAsync(new MoveTakePage());
        }
        
        async void AddNewExpedice_ClickedAsync(object sender, EventArgs e)
        {          
                // The enum value selects expedition mode for the shared add page.
                await Navigation.PushAsync(new AddMovePage(AddMoveViewModel.TypeMoveEnum.Expedice));                       
        }

        async void AddPrijem_Clicked(object sender, EventArgs e)
        {          
               await Navigation.PushAsync(new AddMovePage(AddMoveViewModel.TypeMoveEnum.Prijem));
          
        }

        void btninfo_Clicked(object sender, EventArgs e)
        {
            // Blanks the stored token, username and password before the scanner is released and
            // the process ends.
            LordeTor.Helpers.Settings.AccessToken = String.Empty;
            LordeTor.Helpers.Settings.Username = String.Empty;
            LordeTor.Helpers.Settings.Password = String.Empty;
            // The scanner is destroyed first because Kill ends the process at once and runs no
            // later cleanup.
            App.Scanner.Destroy();
            Process.GetCurrentProcess().Kill();         
        }

        private void btnExitApp_Clicked(object sender, EventArgs e)
        {
            App.Scanner.Destroy();
            Process.GetCurrentProcess().Kill();
        }

        private void btSelPrinter_Clicked(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new DiscoveryPrinterView(App.Scanner));
        }

    }
}
