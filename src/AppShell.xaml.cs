/*
 * Shell that registers three pages under string route names for navigation, and gives its header
 * one fixed background color.
 */
using LordeTor.Views;
using Xamarin.Forms;

namespace LordeTor
{
    public partial class AppShell : Xamarin.Forms.Shell
    {
        public AppShell()
        {
            InitializeComponent();
            Routing.RegisterRoute("MainPage", typeof(LordeTor.Views.MainPage));
            Routing.RegisterRoute("VirtualBoxPage", typeof(LordeTor.Views.VirtualBoxPage));
            Routing.RegisterRoute("MenuPage", typeof(LordeTor.Views.MenuPage));
            
            // The same color is given for light and dark themes, so the header does not change
            // with the system theme.
            this.SetAppThemeColor(Shell.BackgroundColorProperty, Helpers.Settings.HeaderBackroundColor, Helpers.Settings.HeaderBackroundColor);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
