/*
 * Tabbed inventory page that binds to a view model built around the shared scanner, deletes
 * scanned rows from their context menu, and activates counting or reports errors on request.
 */
using System;
using LordeTor.Resources;
using LordeTor.Services;
using LordeTor.ViewModels.Package;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LordeTor.Views.Package
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InventoryPage : TabbedPage
    {
        public InventoryPage()
        {
            InitializeComponent();

            // SetActive and Remove_Clicked cast BindingContext to InventoryViewModel, so it must
            // stay this type.
            BindingContext = new InventoryViewModel(App.Scanner);
        }

        private void Remove_Clicked(object sender, System.EventArgs e)
        {
            // The row's BindingContext is the scanned item; its barcode is unique among the rows.
            var item = (Models.PackageLogItem)((MenuItem)sender).BindingContext;
            (BindingContext as InventoryViewModel).DeleteBarcode(item.barcode);
        }

        public void SetActive()
        {
            ((InventoryViewModel)BindingContext).IsActive = true;
            ((InventoryViewModel)BindingContext).GetCount();
        }

        public void SetDisplayError(string message)
        {
            // Queues the work on the UI thread, so callers on any thread can report errors and
            // return at once.
            Device.BeginInvokeOnMainThread(() => {

                Vibration.Vibrate();
                // The dismiss button reuses the success text, and the alert's task is not awaited.
                DisplayAlert(AppResources.Msg_Err, message, AppResources.Msg_Succ);

            });
        }
    }
}
