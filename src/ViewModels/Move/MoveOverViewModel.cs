/*
 * Drives the screen for a single move. It loads the move's scanned barcodes and virtual boxes
 * through apiServices. It adds items from three sources: the hardware scanner event, the camera QR
 * result, or a chosen virtual box with a piece count. It can also close or print the move.
 * EditMove and parentPage must be set before LoadData or any scan, because most paths read
 * EditMove.idMove and cast parentPage to MoveOverViewPage to show errors. After each add attempt,
 * both lists are reloaded, and a failed AddBarcodeAsync result plays the alert clip loaded in the
 * constructor. Closing sets isOpen to 1 and printing sets it to 10, and each then pops the modal
 * page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.SimpleAudioPlayer;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Resources;
using LordeTor.Services;
using LordeTor.Views.Move;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;

namespace LordeTor.ViewModels.Move
{
    public class MoveOverViewModel : ScannerBaseViewModel
    {
        /// <summary>
        /// The constructor loads the embedded alert.mp3 into this player once, and each failed add
        /// replays that same clip.
        /// </summary>
        ISimpleAudioPlayer _player;
        public MoveItem EditMove { get; set; }
        /// <summary>
        /// Gates scanner and QR adds: BarcodeReaderEvent and ClickQRCommand do nothing while this
        /// is false. SetItemAmount does not read it.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsVisibleQR { get; set; }
        /// <summary>
        /// SelectedBox sets this to true for an editable box. LoadData and a finished amount add
        /// set it back to false.
        /// </summary>
        public bool IsVisibleAddAmount { get; set; } //akceptacia pocetu ks v boxe
        /// <summary>
        /// LoadData replaces this with DarkGreen for Prijem moves and DarkOrange for others. The
        /// setter raises no change notification itself.
        /// </summary>
        public Color HeaderBackColor { get; set; } = Color.DarkBlue;


        /// <summary>
        /// Reads EditMove directly, so the getter throws while EditMove is null.
        /// </summary>
        public bool IsPrijem => EditMove.idType == (int)AddMoveViewModel.TypeMoveEnum.Prijem;

        /// <summary>
        /// Piece count for the selected virtual box. SetItemAmount rejects null, values below 1 and
        /// values above the box's maxPcs. It is reset to 1 whenever an editable box is selected.
        /// </summary>
        public int? ItemAmount { get; set; } = 1;

        /// <summary>
        /// Must be a MoveOverViewPage: the error paths cast it to that type to call
        /// SetDisplayError, and PrintLabelCommand passes it to PrintManager.
        /// </summary>
        public Page parentPage { get; set; }

        /// <summary>
        /// Subscribes to the base scanner event. Unregister is the matching unsubscribe and stops
        /// this instance from handling further scans.
        /// </summary>
        public MoveOverViewModel(IScannerService scannerService) : base(scannerService)
        {
            ScanBarcodeEvent += BarcodeReaderEvent;
            ScanQRCommand = new Command(OnScanQRResultCommand);

            // Load a sound
            _player = CrossSimpleAudioPlayer.Current;

            // The manifest resource name is namespace, folder and file name joined with dots.
            // Renaming or moving alert.mp3 makes GetManifestResourceStream return null.
            var audioStream = typeof(App)
                .GetTypeInfo()
                .Assembly.GetManifestResourceStream("LordeTor.Resources.alert.mp3");

            _player.Load(audioStream);
        }

        /// <summary>
        /// Call after EditMove is set. GetBarcodesAsync and GetVirtBoxesData are async void, so
        /// both requests are still running when this returns, and the lists update later through
        /// their own notifications.
        /// </summary>
        public void LoadData()
        {
            GetBarcodesAsync();
            NotifyPropertyChanged(nameof(EditMove));
            NotifyPropertyChanged(nameof(IsPrijem));
            GetVirtBoxesData();

            IsVisibleAddAmount = false;
            NotifyPropertyChanged(nameof(IsVisibleAddAmount));

            if (IsPrijem)
            {
                HeaderBackColor = Color.DarkGreen;
            }
            else
            {
                HeaderBackColor = Color.DarkOrange;
            }

        }

        public ObservableCollection<MoveDetailBarcode> Barcodes { get; set; } = new ObservableCollection<MoveDetailBarcode>();
        /// <summary>
        /// Async void, so callers cannot await it or observe its exceptions. The whole collection
        /// is replaced, newest created first, and the property notification is what makes the list
        /// view rebind.
        /// </summary>
        public async void GetBarcodesAsync()
        {
            var barcodes = await apiServices.GetBarcodesByMoveAsync(Settings.AccessToken, EditMove.idMove);
            Barcodes = new ObservableCollection<MoveDetailBarcode>(barcodes.OrderByDescending(c => c.created));
            NotifyPropertyChanged(nameof(Barcodes));

        }

        /// <summary>
        /// Handles ScanBarcodeEvent, using ScannedBarcodeText from the base class, and always adds
        /// one piece.
        /// </summary>
        public void BarcodeReaderEvent()
        {
            if (IsActive)
            {
                if (EditMove.isOpen == 0) //pridavat vo fronte ak nie je zavrety move      
                {
                    // Waits synchronously on the add so that the error display and reloads follow
                    // its result.
                    var res = AddBarcodeAsync(ScannedBarcodeText, EditMove.idMove, 1).Result;
                    if (!res.Success)
                    {
                        _player.Play();
                        ((MoveOverViewPage)parentPage).SetDisplayError(res.Message + "!");
                    }
                    // The reloads run whether or not the add succeeded.
                    GetBarcodesAsync();
                    GetVirtBoxesData();
                }
            }
        }

        /// <summary>
        /// Deletes by the barcode row id and then reloads only the barcode list. Virtual box counts
        /// are not refreshed here.
        /// </summary>
        public async void DeleteBarcode(int id)
        {
            await apiServices.DeleteBarcodeAsync(id, Settings.AccessToken);
            await GetDataAsync();
        }

        public void Unregister()
        {
            ScanBarcodeEvent -= BarcodeReaderEvent;
        }

        public void CloseScaner()
        {
            CloseScanner();
        }

        /// <summary>
        /// Each get builds a new Command instance.
        /// </summary>
        public ICommand RefreshCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await GetDataAsync();
                });
            }
        }

        /// <summary>
        /// In seconds. GetDataAsync and GetVirtBoxesData both wait this long before clearing
        /// IsRefreshing, so the indicator shows for at least 0.2 s.
        /// </summary>
        const double RefreshDuration = 0.2;
        public async Task GetDataAsync()
        {
            IsRefreshing = true;

            // Not awaited, so IsRefreshing is cleared after the fixed delay whether or not the
            // barcode request has finished.
            GetBarcodesAsync();

            await Task.Delay(TimeSpan.FromSeconds(RefreshDuration));

            IsRefreshing = false;
        }

        public ICommand ShowQRCommand
        {
            get { return new Command(
                    () => 
                        {
                            IsVisibleQR = true;
                            NotifyPropertyChanged(nameof(IsVisibleQR));    
                        }); }
        }


        /// <summary>
        /// Close flow: confirm, obtain a one-time PIN from the server, send the move with that PIN
        /// and isOpen 1, then leave the modal page. Each failure shows a warning and stays on the
        /// page.
        /// </summary>
        public ICommand CloseMoveItemCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var confirmed = await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_EndConf, AppResources.Msg_AnsYes, AppResources.Msg_AnsNo);
                    if (!confirmed)
                    {
                        return;
                    }
                    // A null response means no PIN was issued, so the close stops before EditMove
                    // is touched.
                    var pin = await apiServices.CreateOTcode(Settings.AccessToken);
                    if (pin == null)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_ErrVerify, AppResources.Msg_Succ);
                        return;
                    }

                    var res = await CloseMoveItemByPin(pin.Pin.Value);
                    if (!res)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_ErrEnd, AppResources.Msg_Succ);
                        return;
                    }
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                });
            }
        }


        /// <summary>
        /// Shared by GetDataAsync and GetVirtBoxesData. When both run at once, the first one to
        /// finish sets it to false.
        /// </summary>
        private bool isRefreshing;
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                isRefreshing = value;
                NotifyPropertyChanged(nameof(IsRefreshing));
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
        public ObservableCollection<VirtualBox> VirtualBoxes { get; set; } = new ObservableCollection<VirtualBox>();
        /// <summary>
        /// Fetches the boxes for EditMove.idMove and sorts them by Count, descending; for example,
        /// counts 3, 10, 0 appear as 10, 3, 0. The notification is raised only after the delay, so
        /// the list updates when the indicator ends.
        /// </summary>
        public async void GetVirtBoxesData()
        {
            IsRefreshing = true;

            var virtbox = await apiServices.GetVirtualBoxesByMoveAsync(Settings.AccessToken, EditMove.idMove);
            // This first collection only serves as the source for the sort on the next line.
            VirtualBoxes = new ObservableCollection<VirtualBox>(virtbox);

            VirtualBoxes = new ObservableCollection<VirtualBox>(VirtualBoxes.OrderByDescending(c => c.Count));

            await Task.Delay(TimeSpan.FromSeconds(RefreshDuration));

            NotifyPropertyChanged(nameof(VirtualBoxes));

            IsRefreshing = false;
        }

        VirtualBox _selectedBox;
        /// <summary>
        /// Setting null throws on the isEditable check. A non-editable box hides the amount entry.
        /// An editable box shows it with ItemAmount reset to 1.
        /// </summary>
        public VirtualBox SelectedBox
        {
            get
            {
                return _selectedBox;
            }
            set
            {
                _selectedBox = value; 
                NotifyPropertyChanged(nameof(SelectedBox));


                if (_selectedBox.isEditable == false)
                {
                    IsVisibleAddAmount = false;
                    NotifyPropertyChanged(nameof(IsVisibleAddAmount));
                }
                else
                {
                    IsVisibleAddAmount = true;
                    ItemAmount = 1;
                    NotifyPropertyChanged(nameof(ItemAmount));
                    NotifyPropertyChanged(nameof(IsVisibleAddAmount));
                }
            }
        }

        public ICommand SetItemAmount
        {
            get
            {
                return new Command(
                    async () =>
                    {

                        // A null maxPcs shows Msg_ErrMaxVal. Otherwise, a null, below-1 or
                        // too-large amount shows Msg_MaxVal followed by the limit; for example,
                        // maxPcs 12 with amount 15 gives a message ending in "12!".
                        if (_selectedBox.maxPcs == null || ItemAmount == null || ItemAmount > _selectedBox.maxPcs || ItemAmount < 1)
                        {
                            var move = (MoveOverViewPage)parentPage;
                            if (_selectedBox.maxPcs == null)
                            {
                                move.SetDisplayError(AppResources.Msg_ErrMaxVal);
                            }
                            else
                            {
                                move.SetDisplayError(AppResources.Msg_MaxVal + _selectedBox.maxPcs.ToString() + "!");
                            }
                            return;
                        }

                        // This open-state check comes after validation, so a closed move with an
                        // invalid amount reports the amount error first.
                        if (EditMove.isOpen != 0)
                        {
                            ((MoveOverViewPage)parentPage).SetDisplayError(AppResources.Msg_ErrUnsup);
                            return;
                        }


                        // Adds the selected box's own barcode with the entered count instead of a
                        // scanned code.
                        var res = await AddBarcodeAsync(_selectedBox.barcode, EditMove.idMove, ItemAmount.Value);
                        if (!res.Success)
                        {
                            ((MoveOverViewPage)parentPage).SetDisplayError(res.Message + "!");
                            _player.Play();
                        }
                        GetBarcodesAsync();
                        GetVirtBoxesData();

                        // The entry is hidden after every attempt that reaches the add, whether it
                        // succeeded or failed.
                        IsVisibleAddAmount = false;
                        NotifyPropertyChanged(nameof(IsVisibleAddAmount));
                    });
            }
        }


        /// <summary>
        /// QR code vyhodnotenie
        /// </summary>
        public string Barcode { get; set; }
        /// <summary>
        /// Must be set before ScanQRCommand runs, since OnScanQRResultCommand reads Result.Text.
        /// </summary>
        public Result Result { get; set; }
        public Command ScanQRCommand { get; set; }

        public bool IsVisibleClickButton { get; set; }

        /// <summary>
        /// Only stores the scanned text and shows the add button. Nothing is sent until
        /// AddQRCodeCommand calls ClickQRCommand.
        /// </summary>
        public void OnScanQRResultCommand()
        {
            Console.WriteLine($"Načítám Barcode: {DateTime.Now}");
            Barcode = Result.Text;
            NotifyPropertyChanged(nameof(Barcode));
            NotifyPropertyChanged(nameof(Result));

            // Vibration errors are swallowed, so a device without vibration still gets the barcode
            // and the button.
            try
            {
                Vibration.Vibrate(); // defaults to 500ms
                Vibration.Vibrate(TimeSpan.FromSeconds(.5));
            }
            catch (FeatureNotSupportedException)
            {
                // Feature not supported on device
            }
            catch (Exception) 
            {
                // Other error has occurred.
            }

            IsVisibleClickButton=true;
            NotifyPropertyChanged(nameof(IsVisibleClickButton));
        }


        public ICommand AddQRCodeCommand
        {
            get { return new Command(() => 
                {
                    ClickQRCommand();
                }); }
        }

        /// <summary>
        /// Uses the same gates as BarcodeReaderEvent. The button is hidden only when an add was
        /// attempted, so with IsActive false or a closed move it stays visible.
        /// </summary>
        public async void ClickQRCommand()
        {
            if (IsActive)
            {
                if (EditMove.isOpen == 0) //pridavat vo fronte ak nie je zavrety move      
                {
                    var res = await AddBarcodeAsync(Barcode, EditMove.idMove, 1);
                    if (!res.Success)
                    {
                        ((MoveOverViewPage)parentPage).SetDisplayError(res.Message + "!");
                        _player.Play();
                    }
                    GetBarcodesAsync();
                    GetVirtBoxesData();
                    IsVisibleClickButton = false;
                    NotifyPropertyChanged(nameof(IsVisibleClickButton));
                }
            }
        }

        /// <summary>
        /// Puts the PIN and isOpen 1 on the shared EditMove before sending, and restores the
        /// previous isOpen if the server returns false. The PIN stays set in either case.
        /// </summary>
        public async Task<bool> CloseMoveItemByPin(int pin)
        {
            var isOpen = EditMove.isOpen;
            EditMove.PIN = pin;
            EditMove.isOpen = 1;

            var res = await apiServices.CloseMoveItem(EditMove, Settings.AccessToken);
            if (!res)
            {
                EditMove.isOpen = isOpen;
            }
            return res;
        }

        /// <summary>
        /// Lets the page show or hide the QR area, while ShowQRCommand can only show it.
        /// </summary>
        public void SetQRcodeVisible(bool value)
        {
            IsVisibleQR = value;
            NotifyPropertyChanged(nameof(IsVisibleQR));
        }

        /// <summary>
        /// Prints a label over Bluetooth to Settings.PrinterBTadress, using the move and a copy of
        /// the current virtual boxes. A successful print marks the move and reports it to the
        /// server. The page pops after a successful report, and also when the print returns false.
        /// </summary>
        public ICommand PrintLabelCommand
        {
            get { return new Command(async () => 
                {
                    try
                    {
                        var printManager = new PrintManager(parentPage);
                        printManager.EditMove = EditMove;
                        printManager.virtualBoxes = VirtualBoxes.ToList();
                        var result = printManager.PrintTestLabel(PrintManager.ConnectionType.Bluetooth, Settings.PrinterBTadress);

                        if (result)
                        {
                            // Set locally before the server call and left at 10 if PrintMoveItem
                            // returns false.
                            EditMove.isOpen = 10;// 10 => printed

                            var res = await apiServices.PrintMoveItem(EditMove, Settings.AccessToken);
                            if (!res)
                            {
                                await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_ErrEnd, AppResources.Msg_Succ);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        await Application.Current.MainPage.DisplayAlert(AppResources.Msg_Warn, AppResources.Msg_ErrUnk +" "+ ex.Message, AppResources.Msg_Succ);
                        return;
                    }

                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }); 
            }
        }
    }
}
