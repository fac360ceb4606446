/*
 * Builds and submits a new move of the kind given by TypeMoveEnum, Expedice or Prijem. The
 * constructor loads routes from the server and narrows them for Expedice. It preselects the move
 * type whose Id equals the enum value and, for Prijem, the route whose idBranch is -1. Choosing a
 * route rebuilds the description from type, route and today's date. AddCommand checks the three
 * inputs, posts a MoveItem with a new Guid, pops this page and navigates to the move list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Resources;
using LordeTor.Services;
using LordeTor.ViewModels.Package;
using LordeTor.Views.Package;

namespace LordeTor.ViewModels.Move
{
    public class AddMoveViewModel : BaseViewModel
    {
        public List<MoveType> MoveTypes { get; set; } = Constants.GetTypes();
        public ObservableCollection<RouteItem> RouteItems { get; set; } = new ObservableCollection<RouteItem>();
        private TypeMoveEnum _typeMove;
        private Page _page { get; set; }
        private RouteItem _routeItem;
        /// <summary>
        /// The order of these steps matters. SetRoutes filters what GetRoutes loaded, and
        /// SelectedType must be set before SelectedRoute, because the route setter reads
        /// SelectedType.Name.
        /// </summary>
        public AddMoveViewModel(Page page, TypeMoveEnum typeMove)
        {
            _page = page;
            _typeMove = typeMove;
            GetRoutes();
            SetRoutes();
            // Matches on the enum's numeric value, Expedice 0 and Prijem 1. If MoveTypes has no
            // item with that Id, SelectedType stays null.
            SelectedType = MoveTypes.Where(c => c.Id == (int)_typeMove).FirstOrDefault();
            if(_typeMove== TypeMoveEnum.Prijem)
                SelectedRoute = RouteItems.Where(c => c.idBranch == -1).FirstOrDefault();
        }

        public int idType { get; set; }
        public string description { get; set; }
        public MoveType SelectedType { get; set; }

        /// <summary>
        /// Every assignment runs RouteChanged, which reads both SelectedType and SelectedRoute. So
        /// both must be non-null whenever this is set.
        /// </summary>
        public RouteItem SelectedRoute
        {
            get { return _routeItem; }
            set
            {
                _routeItem = value;
                RouteChanged();
            }
        }

        public void GetRoutes()
        {
            // The call is not awaited. Its result is used directly as a collection, so the
            // constructor waits until the routes arrive.
            var result = apiServices.GetRoutes (Settings.AccessToken);
            RouteItems = new ObservableCollection<RouteItem>(result);
            OnPropertyChanged("RouteItems");
        }

        public void SetRoutes()
        {
            // Only Expedice is filtered: it drops routes with a negative idBranch, such as the -1
            // route that Prijem preselects. Prijem keeps every route.
            switch (_typeMove)
            {
                case TypeMoveEnum.Expedice:
                    var data = RouteItems.Where(c => c.idBranch > -1).ToList();
                    RouteItems = new ObservableCollection<RouteItem>(data);
                    OnPropertyChanged("RouteItems");
                    break;
                default:
                    break;
            }
                
        }


        public void RouteChanged()
        {
            // Joins the type name, route description and today's date with single spaces. The date
            // format "dd.MM.yyyy" gives a two-digit day and month and a four-digit year.
            description = SelectedType.Name + " " + SelectedRoute.description + " " + DateTime.Today.ToString("dd.MM.yyyy");
            OnPropertyChanged("description");
        }

        public ICommand AddCommand => new Command(async () => {
            // The generated description can still be edited, so empty text is refused along with
            // missing selections.
            if (SelectedType == null || SelectedRoute == null || String.IsNullOrEmpty(description))
            {
                await _page.DisplayAlert(AppResources.Msg_Err, AppResources.Msg_InpItems, AppResources.Msg_Succ);
                return;
            }

            // The move id is created here on the client, and isOpen is sent as 0.
            var item = new MoveItem
            {
                idMove = Guid.NewGuid(),
                isOpen = 0,
                idType = SelectedType.Id,
                idRoute = SelectedRoute.id,
                descr = description
            };

            await apiServices.PostNewMoveAsync(item, Settings.AccessToken);
            // Pops this page from the main page's stack, then routes the shell to the move list
            // with animation.
            await Application.Current.MainPage.Navigation.PopAsync();
            await Shell.Current.GoToAsync("//Home/MoveList",true);


        });

        public enum TypeMoveEnum
        {
            Expedice,
            Prijem
        }
    }
}
