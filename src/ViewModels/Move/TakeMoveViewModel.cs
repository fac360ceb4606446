/*
 * Takes over an existing move by QR code. The scanned text is parsed as a Guid and the move is
 * loaded. Its type is set to Prijem, and a description is built from the type name, the route
 * description and today's date. Then its virtual boxes are loaded. Confirming sends a TakeMoveItem
 * with a new move id and the current location, then closes the modal page whether or not the send
 * succeeded. EditMove stays null until a scan loads a move, and the description and box loading
 * both depend on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Resources;
using LordeTor.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;

namespace LordeTor.ViewModels.Move
{

    public class TakeMoveViewModel : BaseViewModel
    {
        /// <summary>
        /// The scan picks Prijem from this list by Id.
        /// </summary>
        public List<MoveType> MoveTypes { get; set; } = Constants.GetTypes();
        public ObservableCollection<RouteItem> RouteItems { get; set; } = new ObservableCollection<RouteItem>();
        public bool IsVisibleScanner { get; set; } = true;
        public ObservableCollection<VirtualBox> VirtualBoxes { get; set; } = new ObservableCollection<VirtualBox>();
        /// <summary>
        /// GetRoutes runs here, so routes are requested as soon as the view model is created.
        /// </summary>
        public TakeMoveViewModel()
        {
            ScanQRCommand = new Command(OnScanQRResultCommand);
            GetRoutes();
        }


        MoveType _SelectedType;
        public MoveType SelectedType 
        { 
            get
            {
                return _SelectedType;
            } 
            set
            {
                _SelectedType = value;
                // Each assignment rebuilds EditMove.descr through TypeChanged once a move with a
                // route is loaded.
                TypeChanged();
            }
        }



        /// <summary>
        /// QR code vyhodnotenie
        /// </summary>
        public string Barcode { get; set; }
        public Result Result { get; set; }
        public Command ScanQRCommand { get; set; }
        public bool IsVisibleClickButton { get; set; }
        public MoveItem EditMove { get; set; }

        private async void OnScanQRResultCommand()
        {
            Console.WriteLine($"Načítám Bar code: {DateTime.Now}");
            Barcode = Result.Text;
            OnPropertyChanged(nameof(Barcode));
            OnPropertyChanged(nameof(Result));



            try
            {
                Vibration.Vibrate(); // defaults to 500ms
                Vibration.Vibrate(TimeSpan.FromSeconds(.5));
                // new Guid throws FormatException for text that is not a GUID, and the generic
                // catch turns that into the Msg_ErrUnk alert.
                EditMove = await apiServices.GetMoveItemAsync(Settings.AccessToken, new Guid(Barcode));
                if (EditMove == null)
                {
                    return;
                }

                // FirstOrDefault yields null if Prijem is missing from MoveTypes, and the next
                // line then throws into the generic catch.
                SelectedType = MoveTypes.Where(c => c.Id == (int)AddMoveViewModel.TypeMoveEnum.Prijem).FirstOrDefault();
                EditMove.idType = SelectedType.Id;
                OnPropertyChanged(nameof(SelectedType));
                TypeChanged();
                OnPropertyChanged(nameof(EditMove));
            }
            catch (FeatureNotSupportedException)
            {
                await Application.Current.MainPage.DisplayAlert("Err", AppResources.Msg_ErrUnsup, AppResources.Msg_Close);
            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Err", AppResources.Msg_ErrUnk, AppResources.Msg_Close);
            }

            // Reached after a successful load or a caught error, but not when the API returns no
            // move; in that case the scanner stays visible.
            IsVisibleScanner = false;
            OnPropertyChanged(nameof(IsVisibleScanner));
            IsVisibleClickButton=true;
            OnPropertyChanged(nameof(IsVisibleClickButton));

            // Boxes load only while a move is held, since GetVirtBoxesData reads EditMove.idMove.
            if (EditMove != null)
            {
                GetVirtBoxesData();
            }
        }

        public ICommand AddQRCodeCommand
        {
            get
            {
                return new Command(() =>
                {
                    ClickQRCommand();
                });
            }
        }

        /// <summary>
        /// Reads EditMove without a null check, so pressing it before a move is loaded ends in the
        /// Msg_ErrSend alert.
        /// </summary>
        public async void ClickQRCommand()
        {
            var result = await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_EndConf, AppResources.Msg_AnsYes, AppResources.Msg_AnsNo);
            if (!result)
            {
                return;
            }

            try
            {
                var postlocation = proceduresManager.GetCurrentLocation();
                // IdMoveNew is a fresh Guid for each confirm, so every takeover sends a distinct
                // new id.
                var takeOver = new TakeMoveItem
                {
                    IdMove = EditMove.idMove,
                    IdMoveNew = Guid.NewGuid(),
                    PlaceString = postlocation,
                    Descr = EditMove.descr,
                    idType = EditMove.idType
                };
                await apiServices.TakeOverMoveItem(takeOver, Settings.AccessToken);
            }
            catch (Exception)
            {
                await Application.Current.MainPage.DisplayAlert("Err", AppResources.Msg_ErrSend, AppResources.Msg_Close);
            }

            // These steps run even after a failed send, so the page closes right after the error
            // alert.
            IsVisibleClickButton = false;
            OnPropertyChanged(nameof(IsVisibleClickButton));
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        public void GetRoutes()
        {
            var routes = apiServices.GetRoutes(Settings.AccessToken);
            RouteItems = new ObservableCollection<RouteItem>(routes);

            OnPropertyChanged(nameof(RouteItems));
        }

        /// <summary>
        /// Builds descr as type name, first route's description and today's date (dd.MM.yyyy),
        /// separated by spaces. An empty route list makes FirstOrDefault return null and the
        /// description step throw.
        /// </summary>
        public async void TypeChanged()
        {
            // A type picked before a move is scanned, or a move without a route, has no route to describe.
            if (EditMove?.idRoute == null)
            {
                return;
            }
            var routes = await apiServices.GetRoutes(Settings.AccessToken, EditMove.idRoute.Value);
            EditMove.descr = SelectedType.Name + " " + routes.FirstOrDefault().description + " " +DateTime.Today.ToString("dd.MM.yyyy");


            OnPropertyChanged(nameof(EditMove));


        }

        const double RefreshDuration = 0.2;
        private bool isRefreshing;
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public ICommand RefreshVirtBoxesCommand
        {
            get
            {
                return new Command(() =>
                {
                    GetVirtBoxesData();
                });
            }
        }

        /// <summary>
        /// Unlike the version in MoveOverViewModel, this keeps the server's order of boxes, and it
        /// requires EditMove to be set.
        /// </summary>
        public async void GetVirtBoxesData()
        {
            IsRefreshing = true;
            var virtbox = await apiServices.GetVirtualBoxesByMoveAsync(Settings.AccessToken, EditMove.idMove);
            VirtualBoxes = new ObservableCollection<VirtualBox>(virtbox);
            await Task.Delay(TimeSpan.FromSeconds(RefreshDuration));
            OnPropertyChanged(nameof(VirtualBoxes));
            IsRefreshing = false;
        }
    }
}
