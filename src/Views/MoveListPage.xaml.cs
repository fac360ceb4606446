/*
 * Shows a move list whose data comes from a MoveViewModel, which must be the page's BindingContext
 * because the handlers cast it directly. Tapping an item loads it into one reused overview page
 * and shows that page modally. The two add buttons open an AddMovePage for either the Expedice or
 * the Prijem move type. Each time the page appears, the list is re-enabled and reloaded.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LordeTor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MoveListPage : ContentPage
    {
        Views.Move.MoveOverViewPage overViewPage { get; set; }
        public MoveListPage()
        {
            InitializeComponent();
            // Built once and reused for every tap, so moveItem and SetPage must be refreshed
            // before each push.
            overViewPage = new Views.Move.MoveOverViewPage(true);
        }

        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Disabling the list stops a second tap from pushing the same page instance again
            // until OnAppearing re-enables it.
            MoveList.IsEnabled = false;
            overViewPage.moveItem = e.Item as Models.MoveItem;
            overViewPage.SetPage();
            await Navigation.PushModalAsync(overViewPage);
        }

        async void AddNewExpedice_ClickedAsync(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Views.Move.AddMovePage(ViewModels.Move.AddMoveViewModel.TypeMoveEnum.Expedice));
        }

        async void AddPrijem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Views.Move.AddMovePage(ViewModels.Move.AddMoveViewModel.TypeMoveEnum.Prijem));
        }

        protected override void OnAppearing()
        {
            MoveList.IsEnabled = true;
            ((ViewModels.Move.MoveViewModel)BindingContext).GetMoveListCommand.Execute(null);
            base.OnAppearing();
        }

        /// <summary>
        /// Flips the printed filter, then refreshes and reloads the list so it matches the new
        /// setting.
        /// </summary>
        void ImageButton_Clicked(object sender, EventArgs e)
        {
            ((ViewModels.Move.MoveViewModel)BindingContext).ShowPrinted = !((ViewModels.Move.MoveViewModel)BindingContext).ShowPrinted;
            ((ViewModels.Move.MoveViewModel)BindingContext).RefreshView();
            ((ViewModels.Move.MoveViewModel)BindingContext).GetMoveListCommand.Execute(null);
        }
    }
}
