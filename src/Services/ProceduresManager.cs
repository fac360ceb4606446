using System;
using System.Globalization;
using Xamarin.Essentials;

namespace LordeTor.Services
{
    public class ProceduresManager
    {
        /// <summary>
        /// The device's last known position as "latitude,longitude", or an empty text when none is known.
        /// </summary>
        public string GetCurrentLocation()
        {
            try
            {
                var location = Geolocation.GetLastKnownLocationAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                if (location != null)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0},{1}", location.Latitude, location.Longitude);
                }
            }
            catch (Exception)
            {
                // No position service on this device.
            }
            return string.Empty;
        }
    }
}
