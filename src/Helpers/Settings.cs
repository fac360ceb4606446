using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using LordeTor.ViewModels;

namespace LordeTor.Helpers
{
    /// <summary>
    /// The app's stored values, kept in Preferences so that a restart keeps them.
    /// </summary>
    public static class Settings
    {
        public static string AccessToken
        {
            get => Preferences.Get(nameof(AccessToken), string.Empty);
            set => Preferences.Set(nameof(AccessToken), value);
        }

        public static DateTime AccessTokenExpirationDate
        {
            get => Preferences.Get(nameof(AccessTokenExpirationDate), DateTime.MinValue);
            set => Preferences.Set(nameof(AccessTokenExpirationDate), value);
        }

        public static string Username
        {
            get => Preferences.Get(nameof(Username), string.Empty);
            set => Preferences.Set(nameof(Username), value);
        }

        public static string Password
        {
            get => Preferences.Get(nameof(Password), string.Empty);
            set => Preferences.Set(nameof(Password), value);
        }

        public static string BaseCompany
        {
            get => Preferences.Get(nameof(BaseCompany), null);
            set => Preferences.Set(nameof(BaseCompany), value);
        }

        /// <summary>
        /// English name of the app's language; App looks it up among the neutral cultures.
        /// </summary>
        public static string CultureName
        {
            get => Preferences.Get(nameof(CultureName), "Czech");
            set => Preferences.Set(nameof(CultureName), value);
        }

        public static string PrinterName
        {
            get => Preferences.Get(nameof(PrinterName), string.Empty);
            set => Preferences.Set(nameof(PrinterName), value);
        }

        public static string PrinterBTadress
        {
            get => Preferences.Get(nameof(PrinterBTadress), string.Empty);
            set => Preferences.Set(nameof(PrinterBTadress), value);
        }

        /// <summary>
        /// The company's header colour, as BaseViewModel.HeaderBacroundColor maps it.
        /// </summary>
        public static Color HeaderBackroundColor => new BaseViewModel().HeaderBacroundColor;
    }
}
