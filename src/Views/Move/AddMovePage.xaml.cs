/*
 * Page that binds its XAML layout to an AddMoveViewModel, which receives this page and the chosen
 * move type; a button click leaves the page.
 */
using System;
using LordeTor.ViewModels.Move;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LordeTor.Views.Move
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddMovePage : ContentPage
    {
        public AddMovePage(AddMoveViewModel.TypeMoveEnum typeMove)
        {
            InitializeComponent();
            BindingContext = new AddMoveViewModel(this,typeMove);

        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            // The pop is not awaited, so the handler returns before the page leaves the navigation
            // stack.
            Navigation.PopAsync();
        }
    }
}
