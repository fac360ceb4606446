// Stand-in for Xamarin.Essentials' platform part: preferences in a JSON file, version from the
// app's assembly, location from LORDETOR_LOCATION, and the phone's body (vibration, browser,
// screen) reduced to console lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException()
        {
        }

        public FeatureNotSupportedException(string message) : base(message)
        {
        }

        public FeatureNotSupportedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    // A JSON object of strings in the file LORDETOR_PREFS names, else in
    // LocalApplicationData/lordetor/preferences.json; read on every call, written on every change.
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LORDETOR_PREFS");
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "lordetor", "preferences.json");
            }
        }

        public static string Get(string key, string defaultValue)
        {
            lock (gate)
            {
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public static DateTime Get(string key, DateTime defaultValue)
        {
            var text = Get(key, (string)null);
            if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value))
            {
                return value;
            }
            return defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                if (value == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }
                Save(values);
            }
        }

        public static void Set(string key, DateTime value)
        {
            Set(key, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void Remove(string key)
        {
            lock (gate)
            {
                var values = Load();
                if (values.Remove(key))
                {
                    Save(values);
                }
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                Save(new Dictionary<string, string>());
            }
        }

        static Dictionary<string, string> Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                    ?? new Dictionary<string, string>();
            }
            catch (JsonException ex)
            {
                Console.Error.WriteLine("Preferences: unreadable " + path + " (" + ex.Message + "), starting empty");
                return new Dictionary<string, string>();
            }
        }

        static void Save(Dictionary<string, string> values)
        {
            var path = FilePath;
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            // Written beside the target and then swapped in, so a crash never leaves half a file.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(values, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }

    public static class VersionTracking
    {
        public static void Track()
        {
            // No version history is kept: the current version is read from the app's assembly.
        }

        public static string CurrentVersion
        {
            get
            {
                var v = AppVersion();
                return v.Major + "." + v.Minor + "." + Math.Max(v.Build, 0);
            }
        }

        public static string CurrentBuild => Math.Max(AppVersion().Revision, 0).ToString(CultureInfo.InvariantCulture);

        static Version AppVersion()
        {
            var app = Xamarin.Forms.Application.Current;
            var assembly = app != null ? app.GetType().Assembly : Assembly.GetEntryAssembly();
            return assembly?.GetName().Version ?? new Version(0, 0, 0, 0);
        }
    }

    public static class Vibration
    {
        public static void Vibrate()
        {
            Vibrate(TimeSpan.FromMilliseconds(500));
        }

        public static void Vibrate(TimeSpan duration)
        {
            Console.WriteLine("Vibration: " + (long)duration.TotalMilliseconds + " ms");
        }
    }

    public enum HapticFeedbackType
    {
        Click,
        LongPress
    }

    public static class HapticFeedback
    {
        public static void Perform(HapticFeedbackType type = HapticFeedbackType.Click)
        {
            Console.WriteLine("Haptic feedback: " + type);
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.Out.WriteLine("Opened: " + uri);
            return Task.CompletedTask;
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        /// <summary>
        /// launchMode is ignored here, whereas Essentials opens an in-app browser for
        /// SystemPreferred and the system browser for External.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode = BrowserLaunchMode.SystemPreferred)
        {
            Console.Out.WriteLine("Opened: " + uri);
            return Task.CompletedTask;
        }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// The value is only stored and the display is untouched, unlike Essentials, which keeps
        /// the screen awake while this is true.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Latitude: {0}, Longitude: {1}", Latitude, Longitude);
        }
    }

    // The position is LORDETOR_LOCATION ("lat,lon", invariant culture); none when unset or invalid.
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            return Task.FromResult(Read());
        }

        /// <summary>
        /// The same stored position as GetLastKnownLocationAsync is returned, and no fresh fix is
        /// requested as in Essentials.
        /// </summary>
        public static Task<Location> GetLocationAsync()
        {
            return GetLastKnownLocationAsync();
        }

        static Location Read()
        {
            var text = Environment.GetEnvironmentVariable("LORDETOR_LOCATION");
            var parts = (text ?? "").Split(',');
            const NumberStyles style = NumberStyles.Float;
            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), style, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(parts[1].Trim(), style, CultureInfo.InvariantCulture, out var lon)
                && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
            {
                return new Location(lat, lon);
            }
            return null;
        }
    }
}
