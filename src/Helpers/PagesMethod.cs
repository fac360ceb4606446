using System.Linq;
using Xamarin.Forms;

namespace LordeTor.Helpers
{
    public static class PagesMethod
    {
        /// <summary>
        /// The page on screen: the top modal page, else the main page's current page.
        /// </summary>
        public static Page GetCurrentPage()
        {
            var mainPage = Application.Current.MainPage;
            var modalPage = mainPage.Navigation.ModalStack.LastOrDefault();
            if (modalPage != null)
            {
                return modalPage;
            }
            if (mainPage is Shell shell)
            {
                return shell.CurrentPage;
            }
            if (mainPage is NavigationPage navigationPage)
            {
                return navigationPage.CurrentPage;
            }
            return mainPage;
        }
    }
}
