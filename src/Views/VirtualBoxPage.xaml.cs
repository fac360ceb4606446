/*
 * Binds the page to a VirtualBoxViewModel built from App.Scanner, and handles a menu item click by
 * asking that view model to delete the tapped barcode entry by its id.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LordeTor.Models;
using LordeTor.ViewModels;
using LordeTor.Views;
using System.Runtime.CompilerServices;
using LordeTor.Resources;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VirtualBoxPage : ContentPage
    {
        public VirtualBoxPage()
        {

            InitializeComponent();
            BindingContext = new VirtualBoxViewModel(App.Scanner);
        }

        private void Remove_Clicked(object sender, EventArgs e)
        {
            // The menu item inherits its row's BindingContext, so the cast yields that row's
            // BarcodeReaded item.
            var barcode = (BarcodeReaded)((MenuItem)sender).BindingContext;
            VirtualBoxViewModel viewModel = BindingContext as VirtualBoxViewModel;
            viewModel.DeleteBarcode(barcode.id);

        }

    }
}
