/*
 * Wraps the server's web API: each call builds a URL from the base address with its placeholder
 * swapped for the host chosen at login, sends it over one static HttpClient, and turns the reply
 * into models or a success flag. LoginAsync has to run first, because it sets the host, stores the
 * bearer token on the shared client and loads the user's customer data into Settings. Most public
 * methods go through PostRequestAsync (form body), PostJsonRequestAsync (JSON body) or
 * GetJsonRequestAsync (query string). All three end in SendRequestAsync, which refreshes the
 * customer header from Settings before each send and returns null on any failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarveDor.Helpers;
using GarveDor.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GarveDor.Services
{
    /// <summary>
    /// Instance methods share the static client below, so headers set through one instance, such as
    /// the bearer token from LoginAsync, apply to requests made through every other instance.
    /// </summary>
    class ApiServices
    {
        // Start of the epoch (1/1/70);
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Backing field for the lazily created client. It stays null until the property below is
        /// first read.
        /// </summary>
        private static HttpClient _client;
        /// <summary>
        /// Created on first use and then reused for the life of the process. Its default headers
        /// are shared state that LoginAsync, GetUserInfo and SendRequestAsync change.
        /// </summary>
        static HttpClient client
        {
            get
            {
                // The ?? assignment builds the client only when the field is still null, so
                // InitializeHttpClient reads the token and customer id from Settings as they are
                // at that first access.
                return _client ?? (_client = InitializeHttpClient());
            }
        }

        // Parse the user name into optional host, user name and validate email format
        public bool ParseUserName(string userName)
        {
            // Null, empty or whitespace-only input is rejected before any splitting, and Settings
            // is left unchanged.
            if (string.IsNullOrWhiteSpace(userName))
                return false;
            // The count of 2 splits only at the first '$'. "h1$name@domain" gives "h1" and
            // "name@domain", while "a$b$c" gives "a" and "b$c", so the rest of the text stays in
            // the user name part.
            var userSplit = userName.Split(new char[] { '$' }, 2);
            // Default host used when the name has no '$' prefix.
            string host = "api";
            if (userSplit.Length > 1) // New format
            {
                // A prefix that is present replaces the default host. An empty prefix, as in
                // "$name@domain", sets the host to an empty string.
                host = userSplit[0];
                userName = userSplit[1];
            }
            try
            {
                // The MailAddress constructor throws on a malformed address, so this line serves
                // only as the email format check on the part after the '$'.
                System.Net.Mail.MailAddress m = new System.Net.Mail.MailAddress(userName);
            }
            catch (Exception)
            {
                // Any format failure rejects the name before Settings is written, so a bad entry
                // keeps the previous host and user name.
                return false;
            }
            // Host and user name are stored only after validation passes. PostRequestAsync and the
            // other URL builders read Settings.Host, so from here on they go to the parsed host.
            Settings.Host = host;
            Settings.UserName = userName;
            return true;
        }

        // Test login to the server.
        public async Task<TaskResponse> LoginAsync(string userName, string password)
        {
            // Validate user name and separate out host and user name
            if (!ParseUserName(userName))
                return new TaskResponse { Success = false, Message = "This is an invalid user name." };

            // Create a proper post to the token path
            var body = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("username", Settings.UserName),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("grant_type", "password"),
            };

            // The placeholder text "API" in the base address is replaced by the parsed host, and
            // then the token path is appended.
            var url = Constants.BaseApiAddress.Replace("API", Settings.Host) + "Token";

            // Add the encoded body to the request
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(body)
            };

            // Send the request to the server
            try
            {
                // Sent directly instead of through SendRequestAsync, so a non-success status gives
                // "Invalid login" below rather than null, and exceptions reach the catch at the
                // end.
                var response = await client.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    // Parse the access token for all of the client
                    var result = await response.Content.ReadAsStringAsync();
                    // The response must be a JSON object. If it isn't, JObject.Parse throws and
                    // the catch returns the exception message as the failure.
                    var jObject = JObject.Parse(result);
                    // Value<string> returns null when the key is absent. A null token would then
                    // be stored and sent as an empty bearer credential.
                    var access = jObject.Value<string>("access_token");
                    // Password and token are saved only after the server accepts the credentials.
                    Settings.Password = password;
                    Settings.Token = access;
                    PreferredUnitInfo.Deallocate();   // Make sure this is up to date as these can change at any time.
                    // Installing the token on the shared client's default headers makes every
                    // later request authenticated. This must happen before GetUserInfo, which uses
                    // the same client.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access);

                    // A user-info parse failure fails the whole login even though the token has
                    // already been stored in Settings.
                    if (!await GetUserInfo())
                        return new TaskResponse { Success = false, Message = "Unable to retrieve user information.  Please contact support for additional assistance." };

                    // Notification setup runs only after the user data has loaded. A failed
                    // registration does not fail the login; it only skips the device update.
                    var notify = DependencyService.Get<INotificationService>();
                    if (await notify.RegisterAsync(Settings.UserName))
                    {
                        var token = notify.Token();
                        var regId = notify.RegistrationId();
                        // Not awaited, so the login result is returned without waiting for the
                        // device info post or depending on it.
                        UpdateAppInfoAsync(token, regId);
                        // Records which user the device is registered for notifications under. It
                        // is set only when registration succeeded.
                        Settings.NotifyUser = Settings.UserName;
                    }

                    // Otherwise success.
                    return new TaskResponse { Success = true };
                }
                // Reached for any non-success HTTP status, such as rejected credentials.
                return new TaskResponse { Success = false, Message = "Invalid login" };
            }
            catch (Exception e)
            {
                // Network, parse and other failures along the login path, including exceptions
                // from GetUserInfo's request, come back as the exception message.
                return new TaskResponse { Success = false, Message = e.Message };
            }
        }

        /// <summary>
        /// Loads the current user's account, customer and permission data into Settings. It returns
        /// false only when a successful response can't be parsed; a failed request still returns
        /// true and falls back to the default name.
        /// </summary>
        public async Task<bool> GetUserInfo()
        {
            // Create a proper post to the token path
            var req = Constants.BaseApiAddress.Replace("API", Settings.Host) + "security/GetUserInfo";
            // Clearing both cached values first means a failed request leaves them null rather
            // than keeping the data of a previous user.
            Settings.AccountList = null;    // Clear cache.
            // Because CustomerId is now null, the header added below carries "0" as the customer
            // part, so the server picks the customer itself.
            Settings.CustomerId = null;     // Clear cache.

            // Clear the customer id from the header to force a lookup.
            client.DefaultRequestHeaders.Remove("X-Spectrum-App");
            // Remove then Add, because Add appends, and without the Remove the header would carry
            // two values.
            client.DefaultRequestHeaders.Add("X-Spectrum-App", "QUASATRO/" + (Settings.CustomerId ?? "0"));

            // Called on the client directly with no body, so a network exception is not caught
            // here but propagates to the caller. LoginAsync catches it.
            var response = await client.PostAsync(req, null);

            // Set default name in case we don't get a response.
            var customerName = "SpecConnect Customer";
            // Non-success statuses skip parsing and keep the default customer name set above.
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // Reading and deserializing happen inside the try, so bad JSON, or a null
                    // result when the body is the JSON literal null, ends in the catch below.
                    var result = await response.Content.ReadAsStringAsync();
                    var userInfo = JsonConvert.DeserializeObject<UserInfo>(result);
                    // Cache the customer name to persist for subsequent logins.
                    customerName = userInfo.CustomerName;
                    // These Settings values are what later requests depend on. CustomerId in
                    // particular feeds the customer header that SendRequestAsync adds to every
                    // call.
                    Settings.AccountList = userInfo.AccountList;
                    Settings.CustomerId = userInfo.CustomerId;
                    Settings.IsReadOnly = userInfo.IsReadOnly;
                    Settings.IsAdmin = userInfo.IsAdmin;
                }
                catch (Exception)
                {
                    // On a parse failure CustomerName is not updated, and the caller treats the
                    // login as failed.
                    return false;
                }
            }
            // On a failed request fall back to the default customer name.
            Settings.CustomerName = customerName;
            // True also covers the failed-request case, where only the default name has been
            // stored.
            return true;
        }

        // Post request to update the app info
        public async void UpdateAppInfoAsync(string token, string regId)
        {
            // Six device and app values joined with ';' below, in this fixed order: manufacturer,
            // model, OS version, device name, app version and build number.
            var deviceInfo = new List<string>{
                Xamarin.Essentials.DeviceInfo.Manufacturer, Xamarin.Essentials.DeviceInfo.Model, Xamarin.Essentials.DeviceInfo.VersionString,
                Xamarin.Essentials.DeviceInfo.Name, DependencyService.Get<IAppInfo>().GetVersionNumber(),
                DependencyService.Get<IAppInfo>().GetBuildNumber()
            };

            // Form fields for the device update. The token and registration id come from the
            // notification service in LoginAsync.
            var updateBody = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("InstallId", null),
                        new KeyValuePair<string, string>("DeviceId", Settings.DeviceId),
                        new KeyValuePair<string, string>("Token", token),
                        new KeyValuePair<string, string>("RegId", regId),
                        new KeyValuePair<string, string>("Platform", Device.RuntimePlatform),
                        new KeyValuePair<string, string>("DeviceInfo", string.Join(";", deviceInfo)),
                    };

            // The response is ignored, so a failed update passes silently.
            await PostRequestAsync("appmanager/UpdateInfo", updateBody);
        }

        // General code to retrieve list of port sensor info.
        public async Task<List<PortSensorInfo>> GetPortSensorInfoAsync(string serialNumber)
        {
            // Single form field. The server's reply is expected to be a JSON array of port sensor
            // entries.
            var args = new List<KeyValuePair<string, string>> {
                 new KeyValuePair<string, string>("serialNumber", serialNumber)
            };

            // PostRequestAsync returns null on any failure. DeserializeObject throws on a null
            // string, so the catch below turns that into a null result too.
            var result = await PostRequestAsync("reports/GetMsrSensorsBySN", args);
            try
            {
                // A non-array body also throws here and yields null. Callers must therefore handle
                // null for both transport and format failures.
                return JsonConvert.DeserializeObject<List<PortSensorInfo>>(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // General code to retrieve DLI sensor data from a station
        public async Task<DLISeriesData> GetDLIReportAsync(string sensorId, DateTime startDate, DateTime endDate)
        {
            // Dates are sent as yyyy-MM-dd only, so any time of day in the arguments is dropped.
            // For example, 2020-03-05 14:30 becomes "2020-03-05".
            var args = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("StartDate", startDate.ToString("yyyy-MM-dd")),
                new KeyValuePair<string, string>("EndDate", endDate.ToString("yyyy-MM-dd")),
                new KeyValuePair<string, string>("SensorId", sensorId)
            };

            // The request is inside the try too, so every failure, including a missing Data or
            // DataPoints list on the parsed object, returns null.
            try
            {
                // A null result from a failed request makes DeserializeObject throw, which the
                // catch turns into null.
                var result = await PostRequestAsync("reports/GetDLIReport", args);
                // The parsed object must contain both a Data list and an existing DataPoints list,
                // because the loop below reads one and appends to the other.
                DLISeriesData seriesData = JsonConvert.DeserializeObject<DLISeriesData>(result);

                // Each raw X/Y pair is converted into a timed point. X is milliseconds since the
                // epoch, so an X of 3600000 becomes 01:00 UTC on 1970-01-01.
                foreach (var xy in seriesData.Data)
                {
                    seriesData.DataPoints.Add(new TimeDataPoint()
                    {
                        Timestamp = _epoch.AddMilliseconds(xy.X),
                        Value = xy.Y
                    });
                }
                // Both the raw Data and the converted DataPoints stay on the returned object.
                return seriesData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // General code to retrieve sensor data from a station
        public async Task<MultiSensorSeriesData> GetMultiStationReportAsync(List<string> sensorSelectList, DateTime startDate, DateTime endDate)
        {
            // Fixed options ask for no annotations and cap each series at 1000 points. Only the
            // dates and sensors vary between calls.
            var args = new List<KeyValuePair<string, string>> {
                 new KeyValuePair<string, string>("StartDate", startDate.ToString("yyyy-MM-dd")),
                new KeyValuePair<string, string>("EndDate", endDate.ToString("yyyy-MM-dd")),
                new KeyValuePair<string, string>("ShowAnnotations", "false"),
                new KeyValuePair<string, string>("MaxPoints", "1000"),
            };

            // Repeats the SensorSelect key once per sensor. The form content encodes each pair, so
            // two sensors give SensorSelect=a&SensorSelect=b in the body.
            foreach (var sensorSelect in sensorSelectList)
            {
                args.Add(new KeyValuePair<string, string>("SensorSelect", sensorSelect));
            }

            // This request sits outside the try, but PostRequestAsync does not throw. Its null
            // result fails the deserialization below, which is caught.
            var result = await PostRequestAsync("reports/GetMultiStationReport", args);
            try
            {
                // Deserialized first into the raw series list. Each entry's data holds [timestamp,
                // value] arrays.
                MultiSensorSeriesData sensorSeriesData = JsonConvert.DeserializeObject<MultiSensorSeriesData>(result);
                // Keeps the parsed list so it can be walked while SeriesList is replaced by a
                // rebuilt one.
                var jsonList = sensorSeriesData.SeriesList;

                // The rebuilt list holds only named series with converted points, so the raw
                // arrays are dropped from the result.
                sensorSeriesData.SeriesList = new List<MultiSensorSeriesData.SeriesDetail>();
                foreach (var detail in jsonList)
                {
                    // Series with an empty name are skipped entirely. A null name does not match
                    // "" and is kept.
                    if (detail.name == "")
                        continue;

                    // Copies name and y axis and starts an empty point list. The series is added
                    // before its points, so a series whose pairs are all rejected still appears
                    // with no points.
                    MultiSensorSeriesData.SeriesDetail curSeries = new MultiSensorSeriesData.SeriesDetail()
                    {
                        name = detail.name,
                        DataPoints = new List<TimeDataPoint>(),
                        yAxis = detail.yAxis
                    };
                    sensorSeriesData.SeriesList.Add(curSeries);

                    // Each pair is expected as [milliseconds, value]. Arrays of any other length
                    // are ignored.
                    foreach (var pair in detail.data)
                    {
                        // Only two-element arrays are used. [t] or [t, v, extra] are silently
                        // skipped.
                        if (pair.Length == 2)
                        {
                            // Untyped JSON integers arrive boxed as Int64, so this unboxing only
                            // works for integer timestamps. A fractional one throws, and the catch
                            // below then makes the whole report null.
                            long timestamp = (long)pair[0];
                            double value;

                            // The value's runtime type decides the conversion, because a boxed
                            // number can only be unboxed to its exact type.
                            var type = pair[1].GetType();

                            // JSON 12.5 arrives as Double and 12 as Int64. Both become a double
                            // here, so [t, 12] yields 12.0. A null or text value matches neither
                            // branch and skips just that point.
                            if (type.Equals(typeof(System.Double)))
                                value = (double)pair[1];
                            else if (type.Equals(typeof(System.Int64)))
                                value = (long)pair[1];
                            else continue;
                            // The double is converted to decimal for the point's value, and the
                            // timestamp is offset from the UTC epoch.
                            curSeries.DataPoints.Add(new TimeDataPoint()
                            {
                                Timestamp = _epoch.AddMilliseconds(timestamp),
                                Value = (decimal)value
                            });
                        }
                    }
                }
                // The returned object keeps its other parsed fields alongside the rebuilt
                // SeriesList.
                return sensorSeriesData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Retrieve a list of current equipment for a given customer
        public async Task<List<DeviceItem>> GetEquipmentAsync()
        {
            // The saved order has the form "column,direction". "Name,desc" sends SortColumn=Name
            // and SortOrder=desc, while "Name" alone sends an empty SortOrder.
            var order = Settings.EquipmentOrder.Split(',');

            var args = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("SortColumn", order[0]),
                new KeyValuePair<string, string>("SortOrder", (order.Length > 1) ? order[1] : ""),
            };

            // A failed request gives null, which makes the deserialization below throw and return
            // null.
            var result = await PostRequestAsync("datahubmanager/GetEquipmentForCustomer", args);

            try
            {
                // The reply must be a JSON array of equipment items.
                return JsonConvert.DeserializeObject<List<DeviceItem>>(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // General code to retrieve sensor data from a station
        public async Task<SensorSeriesData> GetCurrentSensorDataAsync(string serialNumber, string portCode, string sensorTypeId, string sensorInfo)
        {
            // The three identifying fields are always sent.
            var args = new List<KeyValuePair<string, string>> {
                 new KeyValuePair<string, string>("serialNumber", serialNumber),
                new KeyValuePair<string, string>("portCode", portCode),
                new KeyValuePair<string, string>("sensorTypeId", sensorTypeId)
            };
            // sensorInfo is optional and is sent only when non-null. An empty string is still
            // sent.
            if (sensorInfo != null)
                args.Add(new KeyValuePair<string, string>("sensorInfo", sensorInfo));

            // Same conversion as GetMultiStationReportAsync, but these series carry no y-axis
            // value.
            var result = await PostRequestAsync("reports/GetCurCondReport", args);
            try
            {
                SensorSeriesData sensorSeriesData = JsonConvert.DeserializeObject<SensorSeriesData>(result);
                // The parsed series are kept here while Series is replaced by a rebuilt list.
                var jsonList = sensorSeriesData.Series;

                // The rebuilt list keeps only named series with converted points.
                sensorSeriesData.Series = new List<SensorSeriesData.SeriesDetail>();
                foreach (var detail in jsonList)
                {
                    // Empty names are skipped and null names are kept, the same rule as in the
                    // multi-station report.
                    if (detail.name == "")
                        continue;
                    // Each kept series starts with an empty point list and is added even if none
                    // of its pairs convert.
                    var curSeries = new SensorSeriesData.SeriesDetail()
                    {
                        name = detail.name,
                        DataPoints = new List<TimeDataPoint>()
                    };
                    sensorSeriesData.Series.Add(curSeries);

                    // Pairs are [milliseconds, value]. Other lengths are skipped.
                    foreach (var pair in detail.data)
                    {
                        if (pair.Length == 2)
                        {
                            // The timestamp must be a JSON integer, because unboxing to long
                            // throws for a boxed double and the catch then returns null for the
                            // whole report.
                            long timestamp = (long)pair[0];
                            double value;

                            // The runtime type picks the unboxing path, since boxed numbers only
                            // unbox to their exact type.
                            var type = pair[1].GetType();

                            // Double and Int64 values are accepted. Anything else, such as null,
                            // skips only that point.
                            if (type.Equals(typeof(System.Double)))
                                value = (double)pair[1];
                            else if (type.Equals(typeof(System.Int64)))
                                value = (long)pair[1];
                            else continue;
                            // Each accepted point is appended with a UTC timestamp and a decimal
                            // value.
                            curSeries.DataPoints.Add(new TimeDataPoint()
                            {
                                Timestamp = _epoch.AddMilliseconds(timestamp),
                                Value = (decimal)value
                            });
                        }
                    }
                }
                // The rest of the parsed data comes back unchanged.
                return sensorSeriesData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches one device's configuration status. It returns null on a request or parse
        /// failure.
        /// </summary>
        public async Task<ConfigStatus> GetConfigStatusAsync(string serialNumber)
        {
            // The serial number is sent as a form field.
            var args = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("SerialNumber", serialNumber)
            };

            // A failed request gives null, and the deserialization below throws on it.
            var result = await PostRequestAsync("datahubmanager/GetConfigStatus", args);

            // Stays null unless parsing succeeds. A body of the JSON literal null also returns
            // null.
            ConfigStatus configStatus = null;
            try
            {
                // Parse failures are turned into a null return instead of an exception.
                configStatus = JsonConvert.DeserializeObject<ConfigStatus>(result);
            }
            catch (Exception)
            {
                return null;
            }
            // Returns the parsed status unchanged.
            return configStatus;
        }

        /// <summary>
        /// Shape of the version reply: only its Version property is read.
        /// </summary>
        private class GetVersionResponse
        {
            /// <summary>
            /// Filled from the reply's matching JSON key.
            /// </summary>
            public string Version { get; set; }
        }

        /// <summary>
        /// Asks the server for its version and stores it through Settings.ResetVersion before
        /// returning it.
        /// </summary>
        public async Task<string> GetInfoVersion()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("utility/GetVersion");

            // Assigned inside the try and read only after it succeeds.
            GetVersionResponse resp;
            // The request result is parsed and stored in one step, so a failure at either point
            // returns null.
            try
            {
                // A null result or a body of the JSON literal null makes this or the next line
                // throw, and the catch returns null.
                resp = JsonConvert.DeserializeObject<GetVersionResponse>(result);
                // Settings is updated only when a version was parsed.
                Settings.ResetVersion(resp.Version);
            }
            catch
            {
                // Any exception, including one from ResetVersion, is swallowed here.
                return null;
            }
            // The same value just passed to ResetVersion.
            return resp.Version;
        }

        /// <summary>
        /// Loads a device's full configuration and refreshes the stored version from it.
        /// </summary>
        public async Task<DeviceConfiguration> GetConfigurationAsync(string serialNumber)
        {
            // The serial number is the only form field.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SerialNumber", serialNumber),
            };

            // A failed request yields null, which fails the parse below.
            var result = await PostRequestAsync("datahubmanager/GetConfiguration", args);
            try
            {
                // A null result or a null parsed object throws, either here or on the version
                // line, and the catch returns null.
                var config = JsonConvert.DeserializeObject<DeviceConfiguration>(result);
                // Always update version information
                Settings.ResetVersion(config.Version);
                // ResetVersion has already run by the time the configuration is returned.
                return config;
            }
            catch (Exception)
            {
                // Settings is not touched when parsing fails.
                return null;
            }
        }

        /// <summary>
        /// Shape of the altitude reply.
        /// </summary>
        private class GetAltitudeResponse
        {
            /// <summary>
            /// Nullable, so a missing or null altitude in the reply stays null.
            /// </summary>
            public decimal? altitude { get; set; }
        }

        /// <summary>
        /// Asks the server for the altitude at a location. It returns null when the request fails
        /// or no altitude is given.
        /// </summary>
        public async Task<decimal?> GetAltitudeAsync(GeoLocation location)
        {
            // Commas are replaced with dots so coordinates written in a comma-decimal locale are
            // sent in dot form. "47,5" becomes "47.5".
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("latitude", location.Latitude.Replace(',', '.')),
                new KeyValuePair<string, string>("longitude", location.Longitude.Replace(',', '.'))
            };

            // A failed request gives null, caught by the parse below.
            var result = await PostRequestAsync("utility/GetAltitude", args);
            // Stays null if the body is the JSON literal null.
            GetAltitudeResponse resp = null;
            try
            {
                // Parse failures return null instead of throwing.
                resp = JsonConvert.DeserializeObject<GetAltitudeResponse>(result);
            }
            catch (Exception)
            {
                // A failed request and an unreadable reply both end here.
                return null;
            }
            // The ?. also covers a null reply object, so every failure path returns null.
            return resp?.altitude;
        }

        /// <summary>
        /// Fetches a device's current-conditions model. It returns null on any failure.
        /// </summary>
        public async Task<CurrentConditionsData> GetCurrentConditionsDataAsync(string serialNumber)
        {
            // Identified only by serial number.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SerialNumber", serialNumber)
            };
            // A failed request gives null, which fails the parse.
            var result = await PostRequestAsync("currentconditions/GetDataModel", args);

            // Stays null on parse failure.
            CurrentConditionsData currentConditionsData = null;
            try
            {
                // A body of the JSON literal null produces a null return as well.
                currentConditionsData = JsonConvert.DeserializeObject<CurrentConditionsData>(result);
            }
            catch (Exception)
            {
                // Failures are turned into null.
                return null;
            }
            // Returns the parsed model unchanged.
            return currentConditionsData;
        }

        /// <summary>
        /// Searches for a device by serial number. The search text is sent as typed.
        /// </summary>
        public async Task<Models.DeviceInfo> LookupSerialNumberAsync(string serialNumber)
        {
            // The serial number is passed as the general search string.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SearchString", serialNumber)
            };

            // A failed request gives null, which fails the parse.
            var result = await PostRequestAsync("equipment/GlobalSearch", args);
            // Stays null when parsing fails.
            Models.DeviceInfo info = null;
            try
            {
                // The reply must match the device info shape.
                info = JsonConvert.DeserializeObject<Models.DeviceInfo>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed device info.
            return info;
        }

        /// <summary>
        /// Fetches the user's default sensor list.
        /// </summary>
        public async Task<List<CurrentConditionsDefaultSensors>> GetFavoriteSensorDataAsync()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("currentconditions/GetDefaultSensors");
            // Stays null on failure.
            List<CurrentConditionsDefaultSensors> cl = null;
            try
            {
                // The reply must be a JSON array.
                cl = JsonConvert.DeserializeObject<List<CurrentConditionsDefaultSensors>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed list.
            return cl;
        }

        /// <summary>
        /// Fetches the status of each alert.
        /// </summary>
        public async Task<List<AlertStatus>> GetAlertsStatusAsync()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("alert/GetStatus");
            // Stays null on failure.
            List<AlertStatus> il = null;
            try
            {
                // The reply must be a JSON array.
                il = JsonConvert.DeserializeObject<List<AlertStatus>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed list.
            return il;
        }
        /// <summary>
        /// Fetches the list of time zones.
        /// </summary>
        public async Task<List<Models.TimeZoneInfo>> GetTimeZoneInfoAsync()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("equipment/GetTimeZoneInfo");
            // Stays null on failure.
            List<Models.TimeZoneInfo> tz = null;
            try
            {
                // The reply must be a JSON array.
                tz = JsonConvert.DeserializeObject<List<Models.TimeZoneInfo>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed list.
            return tz;
        }
        // Get a dictionary of model data
        public async Task<Dictionary<int, ModelData>> GetModelInfoAsync()
        {
            // The reply is a list that is re-keyed below.
            var result = await PostRequestAsync("datahubmanager/GetCfgModels");
            // Stays null on failure.
            List<ModelData> ml = null;
            try
            {
                // The reply must be a JSON array.
                ml = JsonConvert.DeserializeObject<List<ModelData>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Lookup table keyed by each model's ID.
            Dictionary<int, ModelData> md = new Dictionary<int, ModelData>();
            // Walks the parsed models to fill the table.
            foreach (var m in ml)
            {
                // The indexer overwrites instead of throwing, so with duplicate IDs the last model
                // in the reply wins.
                md[m.ID] = m;
            }
            // Returns the ID-keyed table.
            return md;
        }
        // Get a dictionary of soil info
        public async Task<Dictionary<int, List<SoilItem>>> GetSoilInfoAsync()
        {
            // The reply is a JSON object whose keys are numbers written as text.
            var result = await PostRequestAsync("equipment/GetAllSoilTypes");
            // Stays null on failure.
            Dictionary<string, List<SoilItem>> sl = null;
            try
            {
                // The keys are parsed as strings first.
                sl = JsonConvert.DeserializeObject<Dictionary<string, List<SoilItem>>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Result table keyed by the parsed integers.
            Dictionary<int, List<SoilItem>> ld = new Dictionary<int, List<SoilItem>>();
            // Converts each text key to an integer.
            foreach (var kvp in sl)
            {
                // Key "12" becomes 12, while a non-numeric key such as "x" is dropped together
                // with its list.
                if (int.TryParse(kvp.Key, out int n))
                {
                    // Keys that parse to the same number, such as "7" and "07", overwrite each
                    // other, and the later one wins.
                    ld[n] = kvp.Value;
                }
            }
            // Contains only the numeric keys.
            return ld;
        }
        // Get a dictionary of sensor info
        public async Task<Dictionary<int, SensorType>> GetSensorInfoAsync()
        {
            // The reply is a list that is re-keyed by Id below.
            var result = await PostRequestAsync("datahubmanager/SensorType");
            // Stays null on failure.
            List<SensorType> sl = null;
            try
            {
                // The reply must be a JSON array.
                sl = JsonConvert.DeserializeObject<List<SensorType>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Lookup table keyed by each sensor type's Id.
            Dictionary<int, SensorType> sd = new Dictionary<int, SensorType>();
            // Walks the parsed types to fill the table.
            foreach (var s in sl)
            {
                // With duplicate Ids the last entry in the reply wins.
                sd[s.Id] = s;
            }
            // Returns the Id-keyed table.
            return sd;
        }
        /// <summary>
        /// Fetches port rules grouped under string keys, exactly as the server keys them.
        /// </summary>
        public async Task<Dictionary<string, List<PortRule>>> GetPortRulesAsync()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("datahubmanager/GetAllCfgRulesAllModels");
            // Stays null on failure.
            Dictionary<string, List<PortRule>> rl = null;
            try
            {
                // Keys are kept as strings, unlike GetSoilInfoAsync.
                rl = JsonConvert.DeserializeObject<Dictionary<string, List<PortRule>>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed table.
            return rl;
        }

        /// <summary>
        /// The flag only switches between two endpoints. Both replies have the same shape.
        /// </summary>
        public async Task<List<UnitGroup>> GetUnitGroupsAsync(bool allowAnonymous = false)
        {
            // true selects the anonymous path.
            var result = await PostRequestAsync(allowAnonymous ? "usersettings/GetUnitGroupsAnon" : "usersettings/GetUnitGroups");
            // Stays null on failure.
            List<UnitGroup> ul = null;
            try
            {
                // The reply must be a JSON array.
                ul = JsonConvert.DeserializeObject<List<UnitGroup>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // Returns the parsed list.
            return ul;
        }

        /// <summary>
        /// Returns a status and message object instead of throwing.
        /// </summary>
        public async Task<ResetPasswordResponse>
        SendResetPasswordLink(string email)
        {
            // Parsing also writes Settings.Host and Settings.UserName, so the request goes to the
            // host given in a "host$" prefix.
            if (!ParseUserName(email))
                return new ResetPasswordResponse() { Status = false, Message = "Please specify a valid email address." };

            // Settings.UserName now holds the address with any host prefix removed.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Email", Settings.UserName),
            };

            // Only the deserialization below can throw here, since PostRequestAsync catches its
            // own errors.
            try
            {
                // A null result covers network failures and non-success statuses alike.
                var result = await PostRequestAsync("security/SendResetPasswordLink", args);

                // The deserialization below would throw on null, so that case is turned into a
                // network message first.
                if (result == null)
                    return new ResetPasswordResponse() { Status = false, Message = "Check your network connection.  If problems persist, please contact support." };

                // The server's reply supplies the status and message directly.
                return JsonConvert.DeserializeObject<ResetPasswordResponse>(result);
            }
            catch (Exception e)
            {
                // The exception text is shown with a support hint added.
                return new ResetPasswordResponse() { Status = false, Message = e.Message + "  Please contact support." };
            }
        }

        /// <summary>
        /// True only for a successful status with an empty or whitespace body. Any text in the
        /// reply, or a failed request, gives false.
        /// </summary>
        public async Task<bool> CheckDeviceWritePerm(string serialNumber)
        {
            // The serial number is sent as a form field.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SerialNumber", serialNumber),
            };
            // Null means the request failed or returned a non-success status.
            var result = await PostRequestAsync("equipment/CheckDeviceWritePerm", args);
            // Same success rule as the other write calls: a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Turns a device port's sensor on or off as a default sensor.
        /// </summary>
        public async Task<bool> SetDefaultSensorAsync(string serialNumber, string port, int sensorTypeId, bool state)
        {
            // Form fields. The boolean is sent as lowercase "true" or "false".
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SerialNumber", serialNumber),
                new KeyValuePair<string, string>("Port", port),
                new KeyValuePair<string, string>("SensorTypeId", sensorTypeId.ToString()),
                new KeyValuePair<string, string>("State", state? "true":"false"),
            };
            // A failed request gives null.
            var result = await PostRequestAsync("currentconditions/SetDefaultSensor", args);
            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Sends the configuration as JSON, since a nested object can't be form-encoded.
        /// </summary>
        public async Task<bool> SaveConfiguration(string serialNumber, DeviceConfiguration configuration)
        {
            // Json.NET serializes the dictionary as a JSON object, with the configuration nested
            // under its key.
            var args = new Dictionary<string, object>
            {
                { "SerialNumber", serialNumber },
                { "Configuration", configuration },
            };
            // A failed request gives null.
            var result = await PostJsonRequestAsync("datahubmanager/SaveConfiguration", args);
            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Saves the user's unit preferences as a JSON array under one key.
        /// </summary>
        public async Task<bool> SaveUnitPrefs(List<UnitGroup.Preference> unitPrefs)
        {
            // Serialized as a JSON object with a UnitPrefs array.
            var args = new Dictionary<string, object>
            {
                { "UnitPrefs", unitPrefs },
            };
            // A failed request gives null.
            var result = await PostJsonRequestAsync("usersettings/SaveUnitPrefs", args);

            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Asks the server to switch the active customer. It doesn't update Settings.CustomerId.
        /// </summary>
        public async Task<bool> ChangeCustomer(string id)
        {
            // The boolean goes out as JSON true, not as text.
            var args = new Dictionary<string, object>
            {
                { "postedCustomerIdToChange", id },
                { "isAjax", true },
            };
            // A failed request gives null.
            var result = await PostJsonRequestAsync("home/ChangeCustomer", args);
            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Uses GET, so the serial number travels in the query string.
        /// </summary>
        public async Task<bool> ResetBattery(string serialNumber)
        {
            // Becomes "?serialNumber=..." in the URL.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("serialNumber", serialNumber)
            };
            // A failed request gives null.
            var result = await GetJsonRequestAsync("equipment/ResetBattery", args);
            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Fetches sensor options for a type through a GET query.
        /// </summary>
        public async Task<List<SensorOpt>> GetSensorOptsAsync(string type)
        {
            // Becomes "?type=..." in the URL.
            var args = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("type", type)
            };
            // A failed request gives null, which fails the parse.
            var result = await GetJsonRequestAsync("reports/GetSensorOpts", args);

            // Parse failures return null.
            try
            {
                // The reply must be a JSON array.
                return JsonConvert.DeserializeObject<List<SensorOpt>>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
        }

        /// <summary>
        /// Sets whether battery-level warnings are ignored for a device.
        /// </summary>
        public async Task<bool> BatteryReminder(string serialNumber, bool isIgnored)
        {
            // Sent as a JSON object with a real boolean.
            var args = new Dictionary<string, object>
            {
                { "serialNumber", serialNumber },
                { "isIgnored", isIgnored },
            };
            // A failed request gives null.
            var result = await PostJsonRequestAsync("datahubmanager/IgnoreBatteryLevel", args);
            // Succeeds only with a non-null, blank body.
            return (result != null && string.IsNullOrWhiteSpace(result));
        }

        /// <summary>
        /// Shape of the setup-mode reply.
        /// </summary>
        private class SetupResponse
        {
            /// <summary>
            /// Filled from the reply's matching JSON key.
            /// </summary>
            public string Status { get; set; }
        }
        /// <summary>
        /// Turns setup mode on or off and returns the status text from the server, or null on
        /// failure.
        /// </summary>
        public async Task<string> SetupMode(string serialNumber, bool isActive)
        {
            // Sent as a JSON object.
            var args = new Dictionary<string, object>
            {
                { "serialNumber", serialNumber },
                { "isActive", isActive },
            };
            // A failed request gives null, which fails the parse.
            var result = await PostJsonRequestAsync("deploymentmonitor/SetupMode", args);

            // Stays null for a body of the JSON literal null.
            SetupResponse sr = null;
            try
            {
                // Parse failures return null.
                sr = JsonConvert.DeserializeObject<SetupResponse>(result);
            }
            catch (Exception)
            {
                // Failures give null.
                return null;
            }
            // The ?. turns a null reply object into a null status.
            return sr?.Status;
        }

        /// <summary>
        /// Shape of the active-alert reply.
        /// </summary>
        private class ActiveAlerts
        {
            /// <summary>
            /// Number of active alerts reported by the server.
            /// </summary>
            public int Count { get; set; }
        }
        /// <summary>
        /// True when the server reports at least one active alert. Request and parse failures give
        /// false.
        /// </summary>
        public async Task<bool> CheckAlertsAsync()
        {
            // No arguments, so the POST goes out with no body.
            var result = await PostRequestAsync("alert/CheckActiveAlerts");
            // Stays null until parsing succeeds.
            ActiveAlerts al = null;
            try
            {
                // A null result throws here and is treated as no alerts.
                al = JsonConvert.DeserializeObject<ActiveAlerts>(result);
            }
            catch (Exception)
            {
                // Failures report no alerts.
                return false;
            }
            // A count of zero or less gives false.
            return al.Count > 0;
        }

        /// <summary>
        /// Builds a GET URL with a query string. Keys and values are inserted verbatim, without URL
        /// encoding: {a=1, b=x} gives "?a=1&amp;b=x".
        /// </summary>
        private async Task<string> GetJsonRequestAsync(string path, List<KeyValuePair<string, string>> args = null)
        {
            // Host substitution works the same way as for the POST helpers.
            var url = new StringBuilder(Constants.BaseApiAddress.Replace("API", Settings.Host) + path);
            // Collects one "key=value" string per argument.
            List<string> argList = new List<string>();
            // With null args no '?' is added. An empty list still adds a lone '?'.
            if (args != null)
            {
                // Argument order is kept in the query.
                foreach (var arg in args) {
                    // Builds a single "key=value" pair.
                    StringBuilder sb = new StringBuilder();
                    // A null value gives "key=".
                    sb.AppendFormat("{0}={1}", arg.Key, arg.Value);
                    // Adds the pair to the query list.
                    argList.Add(sb.ToString());
                }
                // Pairs are joined with '&' after a single '?'.
                url.AppendFormat("?{0}", string.Join("&", argList.ToArray()));
            }

            // GET request with no body.
            var request = new HttpRequestMessage(HttpMethod.Get, url.ToString());
            // Shares the header handling and null-on-failure rule of the POST helpers.
            return await SendRequestAsync(request);
        }

        /// <summary>
        /// Posts a JSON body. With null args the request has no content.
        /// </summary>
        private async Task<string> PostJsonRequestAsync(string path, Dictionary<string, object> args = null)
        {
            // Host substitution as in the other helpers.
            var url = Constants.BaseApiAddress.Replace("API", Settings.Host) + path;

            // The dictionary becomes a JSON object sent as UTF-8 application/json.
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = (args == null) ? null : new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json")
            };
            // Returns the body text, or null on failure.
            return await SendRequestAsync(request);
        }

        /// <summary>
        /// Posts form-encoded fields. Repeated keys are all sent, in order.
        /// </summary>
        private async Task<string> PostRequestAsync(string path, List<KeyValuePair<string, string>> args = null)
        {
            // Replace API with our host, so we can have multiple hosts in the server.
            var url = Constants.BaseApiAddress.Replace("API", Settings.Host) + path;

            // With null args the POST has no content at all, not an empty form.
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = (args == null) ? null : new FormUrlEncodedContent(args)
            };
            // Returns the body text, or null on failure.
            return await SendRequestAsync(request);
        }

        /// <summary>
        /// Central send for all helpers. It returns the body text on a success status and null on a
        /// non-success status or an exception, so callers can't tell the two failures apart.
        /// </summary>
        private async Task<string> SendRequestAsync(HttpRequestMessage request)
        {
            try
            {
                // Format our multi-tenant customer id
                client.DefaultRequestHeaders.Remove("X-Spectrum-App");
                // Rebuilt on every call from the current Settings.CustomerId, so a customer id
                // loaded by GetUserInfo applies from the next request on. A null id sends "0".
                client.DefaultRequestHeaders.Add("X-Spectrum-App", "QUASATRO/" + (Settings.CustomerId ?? "0"));
                // Uses the shared client, so the bearer token installed by LoginAsync goes with
                // every request.
                var response = await client.SendAsync(request);
                // Stays null for non-success statuses.
                string result = null;
                // Only success statuses have their body read. An empty success body gives "",
                // which the write methods count as success.
                if (response.IsSuccessStatusCode)
                {
                    // The body is read as text. Parsing is left to the caller.
                    result = await response.Content.ReadAsStringAsync();
                }
                // Null here means a non-success status.
                return result;
            }
            catch (Exception)
            {
                // Network errors and timeouts also give null.
                return null;
            }
        }

        /// <summary>
        /// Reads the token and customer id from Settings once, at creation. Later changes reach the
        /// client only through LoginAsync and the per-request header refresh.
        /// </summary>
        private static HttpClient InitializeHttpClient()
        {
            // A saved token from an earlier session is installed right away, so requests can be
            // authenticated before a new login.
            HttpClient client = new HttpClient
            {
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", Settings.Token) },
            };
            // Initial customer header. SendRequestAsync and GetUserInfo replace it before their
            // requests.
            client.DefaultRequestHeaders.Add("X-Spectrum-App", "QUASATRO/" + (Settings.CustomerId ?? "0"));
            // Returned to the lazy property, which keeps it for reuse.
            return client;
        }
    }
}
