/*
 * Provides shared view-model plumbing: property change notification, a header color chosen from
 * the stored BaseCompany setting, and one ApiServices and one ProceduresManager created for each
 * view-model instance.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LordeTor.Helpers;
using LordeTor.Services;
using Xamarin.Forms;

namespace LordeTor.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Re-evaluated on every read: "hu" gives Brown, "test" gives DarkOliveGreen, and any other
        /// value, including null, gives DarkBlue.
        /// </summary>
        public Color HeaderBacroundColor
        {
            get
            {
                switch (Settings.BaseCompany)
                {
                    case "hu":
                        {
                            return Color.Brown;
                        }
                    case "test":
                        {
                            return Color.DarkOliveGreen;
                        }
                    default:
                        {
                            return Color.DarkBlue;
                        }
                }
            }
        }

        public readonly ApiServices apiServices = new ApiServices();

        public readonly ProceduresManager proceduresManager = new ProceduresManager();

    }
}
