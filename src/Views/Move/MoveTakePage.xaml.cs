/*
 * Code-behind for a compiled XAML tabbed page that loads its layout and binds it to its own
 * TakeMoveViewModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using LordeTor.ViewModels.Move;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;

namespace LordeTor.Views.Move
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MoveTakePage : TabbedPage
    {
        public MoveTakePage()
        {
            InitializeComponent();
            // Each page instance creates a fresh view model, so no state is shared between pages.
            this.BindingContext = new TakeMoveViewModel();
        }
    }
}
