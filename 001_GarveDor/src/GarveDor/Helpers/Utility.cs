/*
 * Provides shared UI helpers: choosing an upload-status icon and colour, reading the current GPS
 * position, showing alerts for notification messages, and splitting an escaped delimited string.
 * The status overloads chain from device, to interval and upload time, to a wrapper without
 * colour. Every colour is read from the first merged resource dictionary of the running
 * application. So Application.Current and that dictionary, holding the UploadStatus colour keys,
 * must exist before these methods are called.
 */
using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using GarveDor.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GarveDor.Helpers
{
    public static class Utility
    {
        /// <summary>
        /// A device needing setup, meaning an unprovisioned SigFoxDevice or one with ConfigReq
        /// true, gets the activation icon and the not-OK colour without any check of upload times.
        /// All other devices are judged by interval and last upload.
        /// </summary>
        public static string UploadStatusImage(DeviceItem device, out Color statusColor)
        {
            if ((device.DeviceType == "SigFoxDevice" && !device.IsProvisioned) || device.ConfigReq == true)
            {
                statusColor = (Color) Application.Current.Resources.MergedDictionaries.First()["UploadStatusNotOKColor"];
                return "xactivate.png";
            }
            else 
            {
                return UploadStatusImage(device.UploadInterval, device.LastUploadTime, out statusColor);
            }
        }

        /// <summary>
        /// Picks an icon by how many upload intervals have passed since the last upload: under 2 is
        /// OK, under 5 is a warning, and anything more is not OK. With no interval but a known
        /// upload time it returns null with the OK colour; with no upload time it returns
        /// NotOK.png.
        /// </summary>
        public static string UploadStatusImage(int? uploadInterval, long? lastUploadTime, out Color statusColor)
        {
            statusColor = (Color)Application.Current.Resources.MergedDictionaries.First()["UploadStatusOKColor"];

            if (!lastUploadTime.HasValue && !uploadInterval.HasValue)
            {
                statusColor = (Color)Application.Current.Resources.MergedDictionaries.First()["UploadStatusNotOKColor"];
                return "NotOK.png";
            }

            if (!uploadInterval.HasValue)
            {
                return null;
            }
            
            if (!lastUploadTime.HasValue)
            {
                statusColor = (Color)Application.Current.Resources.MergedDictionaries.First()["UploadStatusNotOKColor"];
                return "NotOK.png";
            }
            // lastUploadTime is read as seconds since 1970 and compared with UtcNow, so it is
            // treated as UTC.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime lastUpload = epoch.AddSeconds(lastUploadTime.Value);
            var totalMinutes = (DateTime.UtcNow - lastUpload).TotalMinutes;

            // The interval is in minutes. Example: an interval of 15 with the last upload 40
            // minutes ago gives 2.67, a warning. An interval of 0 with time elapsed gives
            // infinity, which fails both comparisons and is not OK. An upload time in the future
            // gives a negative count and shows OK.
            double? intervals = totalMinutes / uploadInterval;

            string descr;
            if (intervals < 2)
                descr = "UploadStatusOKColor";
            else
                descr = intervals < 5 ? "UploadStatusWarnColor" : "UploadStatusNotOKColor";

            statusColor = (Color)Application.Current.Resources.MergedDictionaries.First()[descr];

            if (intervals < 2)
                return "OK.png";
            else
                return (intervals < 5 ? "Warning.png" : "NotOK.png");
        }

        /// <summary>
        /// For callers that need only the image name; the colour is discarded.
        /// </summary>
        public static string UploadStatusImage(int? uploadInterval, long? lastUploadTime)
        {
            return UploadStatusImage(uploadInterval, lastUploadTime, out Color dummy);
        }

        /// <summary>
        /// Get current GPS location
        /// </summary>
        /// <returns>GEO Location</returns>
        public static async Task<GeoLocation> GetLocationAsync()
        {

            // This object is returned even when no fix is obtained, so Latitude and Longitude stay
            // unset after an error or a null position.
            GeoLocation location = new GeoLocation();

            IGeolocator locator = CrossGeolocator.Current;
            // The plugin measures accuracy in metres. The position request below waits at most 10
            // seconds.
            locator.DesiredAccuracy = 10;

            try
            {
                Position position = await locator.GetPositionAsync(TimeSpan.FromSeconds(10));
                if (position != null)
                {
                    // Uses six fixed decimals and the invariant culture, so 51.5 becomes
                    // "51.500000" with a dot on every device locale.
                    location.Latitude = position.Latitude.ToString("F6", CultureInfo.InvariantCulture);
                    location.Longitude = position.Longitude.ToString("F6", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged, and the caller receives the empty location.
                Debug.WriteLine("*** ERROR - Unable to get location. " + ex.Message);
                return location;
            }

            return location;
        }

        /// <summary>
        /// Subscribes the page to "Notification" messages sent by App with a JSON string payload.
        /// Each message is deserialized into a Notification and shown as an alert with an OK
        /// button.
        /// </summary>
        public static void InitializeNotifications(ContentPage page)
        {
            MessagingCenter.Subscribe<App, string>(page, "Notification", (sender, arg) =>
            {
                Notification notify = JsonConvert.DeserializeObject<Notification>(arg);
                page.DisplayAlert(notify.Title, notify.Message, "OK");
            });
        }
        /// <summary>
        /// Parses a separated string. A backslash takes the next character literally
        /// </summary>
        /// <param name="svalue">Delimited string to parse</param>
        /// <param name="sep">Separator character</param>
        /// <returns></returns>
        public static List<String> ParseDelimitedString(string svalue, char sep = ';')
        {
            // Example with the default separator: a;b\;c; yields a, b;c and an empty last item. An
            // empty input yields one empty item, and svalue must not be null.
            List<string> res = new List<string>();
            var word = "";
            for (var i = 0; i < svalue.Length; i++)
            {
                // A backslash as the last character has no character after it, so it falls through
                // and is kept literally.
                if (svalue[i] == '\\' && (i + 1) < svalue.Length)
                {
                    word += svalue[i + 1];
                    i++;
                }
                else if (svalue[i] == sep)
                {
                    res.Add(word);
                    word = "";
                }
                else word += svalue[i];
            }
            // The text after the last separator is always added, which is why a trailing separator
            // produces an empty final item.
            res.Add(word);

            return res;
        }

    }
}
