/*
 * Backs the move list screen. GetMoveListCommand loads either printed or open moves depending on
 * ShowPrinted and publishes them newest first through MoveLists. ButtonColor turns red while the
 * printed filter is on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LordeTor.Helpers;
using LordeTor.Models;
using Xamarin.Forms;

namespace LordeTor.ViewModels.Move
{
    public class MoveViewModel : BaseViewModel
    {
        /// <summary>
        /// Has no change notification. After toggling it, call RefreshView so ButtonColor rebinds,
        /// then run GetMoveListCommand to reload the list.
        /// </summary>
        public bool ShowPrinted { get; set; }
        public Color ButtonColor 
        { 
            get
            {
                if (ShowPrinted)
                {
                    return Color.Red;
                } return Color.Transparent;
            }
        }

        public void RefreshView()
        {
            OnPropertyChanged(nameof(ButtonColor));
        }

        List<MoveItem> _MoveList;
        public List<MoveItem> MoveLists
        {
            get { return _MoveList; }
            set
            {
                _MoveList = value;
                OnPropertyChanged(nameof(MoveLists));
            }
        }
        public ICommand GetMoveListCommand
        {
            get
            {
                return new Command(async () =>
                {
                    List<MoveItem> result;
                    string token = Settings.AccessToken;


                    if (ShowPrinted)
                    {
                        result = await apiServices.GetMoveListPrinted(token);
                    }
                    else
                    {
                        result = await apiServices.GetMoveListOpen(token);
                    }

                    
                    // Sorted by created, newest first. A null result makes OrderByDescending
                    // throw.
                    MoveLists = result.OrderByDescending(c => c.created).ToList();
                });
            }
        }

        /// <summary>
        /// Async void, so callers cannot await the takeover or see a failure.
        /// </summary>
        public async void AcceptMoveAsync(TakeMoveItem takeMove)
        {
            await apiServices.TakeOverMoveItem(takeMove, Settings.AccessToken);
        }
    }
}
