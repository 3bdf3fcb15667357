// Stand-in for the GarveDor cloud web API: current conditions, favourites and reports, all computed from the
// readings of the data file in the user's preferred units. Time series are [epoch ms (integer), value] pairs.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public static class ReportRoutes
    {
        private const string Dash = " \u2013 ";

        public static void Register(Dictionary<string, Route> routes)
        {
            routes.On("currentconditions/GetDataModel", GetDataModel);
            routes.On("currentconditions/GetDefaultSensors", GetDefaultSensors);
            routes.On("currentconditions/SetDefaultSensor", SetDefaultSensor, write: true);
            routes.On("reports/GetCurCondReport", GetCurCondReport);
            routes.On("reports/GetSensorOpts", GetSensorOpts);
            routes.On("reports/GetDLIReport", GetDLIReport);
            routes.On("reports/GetMsrSensorsBySN", GetMsrSensorsBySN);
            routes.On("reports/GetMultiStationReport", GetMultiStationReport);
        }

        private static JArray Pairs(IEnumerable<(long Ms, double Value)> points, int decimals) =>
            new JArray(points.Select(p => new JArray(p.Ms, J.Number(p.Value, decimals))));

        private static string UtcText(long ms) => J.FromMs(ms).ToString("yyyy-MM-dd HH:mm", J.Inv);

        private static JArray Favorites(JObject user)
        {
            var list = user.Arr("Favorites") ?? new JArray();
            user.Set("Favorites", list);
            return list;
        }

        private static JObject FindFavorite(JObject user, string serial, string port, int typeId) =>
            Favorites(user).OfType<JObject>().FirstOrDefault(f =>
                J.Same(f.Str("Serial"), serial) && J.Same(f.Str("Port"), port) && f.Int("SensorTypeId") == typeId);

        private static Reply GetDataModel(Call c)
        {
            var d = c.Device(c.Args.Required("SerialNumber"));
            var sensors = c.Store.SensorsOf(d, c.User);
            long? latest = sensors.Max(s => s.LatestMs);
            var items = new JArray(sensors.Select(s => new JObject
            {
                ["Name"] = s.Name,
                ["PortNum"] = s.Port,
                ["SensorTypeId"] = s.TypeId,
                ["SensorInfo"] = null,
                ["IsDefault"] = FindFavorite(c.User, d.Str("SerialNumber"), s.Port, s.TypeId) != null,
                ["ExcludeReportLink"] = false,
                ["Image"] = s.Image,
                ["Values"] = s.Values(),
            }));
            return Reply.Json(new JObject
            {
                ["Name"] = d.Str("DeviceName"),
                ["ModelDescription"] = d.Str("ModelDescription"),
                ["SerialNumber"] = d.Str("SerialNumber"),
                ["DeviceType"] = d.Str("DeviceType"),
                ["DeviceImage"] = (d.Str("DeviceType") ?? "device").ToLowerInvariant() + ".png",
                ["LastUploadTime"] = latest.HasValue ? UtcText(latest.Value) : "Never",
                ["Sensors"] = items,
            });
        }

        // The user's favourites on the selected customer's devices, grouped by device.
        private static Reply GetDefaultSensors(Call c)
        {
            var list = new List<JObject>();
            foreach (var fav in Favorites(c.User).OfType<JObject>())
            {
                var d = c.Store.DevicesOf(c.CustomerId).FirstOrDefault(x => J.Same(x.Str("SerialNumber"), fav.Str("Serial")));
                var s = d == null ? null : c.Store.FindSensor(d, c.User, fav.Str("Port") ?? "A", fav.Int("SensorTypeId") ?? 0);
                if (s != null)
                {
                    list.Add(new JObject
                    {
                        ["DeviceTitle"] = d.Str("DeviceName") + " (" + d.Str("SerialNumber") + ")", ["DeviceName"] = d.Str("DeviceName"),
                        ["SerialNumber"] = d.Str("SerialNumber"), ["SensorName"] = s.Name, ["PortNum"] = s.Port, ["SensorTypeId"] = s.TypeId,
                        ["SensorImage"] = s.Image, ["Values"] = s.Values(),
                        ["UploadInterval"] = d.Int("UploadInterval"), ["LastUploadTime"] = d.Long("LastUploadTime"),
                    });
                }
            }
            return Reply.Json(new JArray(list.OrderBy(f => f.Str("DeviceTitle"), StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Str("PortNum"), StringComparer.Ordinal)));
        }

        private static Reply SetDefaultSensor(Call c)
        {
            var d = c.Device(c.Args.Required("SerialNumber"));
            string port = c.Args.Required("Port").ToUpperInvariant();
            int typeId = c.Args.RequiredInt("SensorTypeId");
            bool state = c.Args.RequiredBool("State");
            if (c.Store.FindSensor(d, c.User, port, typeId) == null)
            {
                throw new ApiException(404, "No sensor " + typeId + " on port " + port + " of " + d.Str("SerialNumber") + ".");
            }
            var existing = FindFavorite(c.User, d.Str("SerialNumber"), port, typeId);
            if (state && existing == null)
            {
                Favorites(c.User).Add(new JObject { ["Serial"] = d.Str("SerialNumber"), ["Port"] = port, ["SensorTypeId"] = typeId });
            }
            else if (!state && existing != null)
            {
                existing.Remove();
            }
            return Reply.Empty();
        }

        // The 24 hours of one sensor that end with its latest reading.
        private static Reply GetCurCondReport(Call c)
        {
            var d = c.Device(c.Args.Required("serialNumber"));
            string port = c.Args.Required("portCode");
            int typeId = c.Args.RequiredInt("sensorTypeId");
            var s = c.Store.FindSensor(d, c.User, port, typeId);
            var series = new JArray();
            if (s != null && s.Points.Count > 0)
            {
                series.Add(new JObject { ["name"] = s.Name, ["data"] = Pairs(s.LastDay(), s.Decimals) });
            }
            return Reply.Json(new JObject
            {
                ["SeriesUnitSymbol"] = s?.Label ?? c.Store.SensorType(typeId)?.Str("DefaultUnits") ?? "",
                ["Series"] = series,
            });
        }

        // ?type=PAR (or a sensor type id): the selected customer's sensors of that type. Value "<serial>.<port>.<typeId>".
        private static Reply GetSensorOpts(Call c)
        {
            string type = c.Args.Str("type")?.Trim() ?? "";
            int typeId = J.Same(type, "PAR") ? 40 : int.TryParse(type, out int id) ? id : -1;
            var options = new JArray();
            foreach (var d in c.Store.DevicesOf(c.CustomerId).OrderBy(x => x.Str("DeviceName"), StringComparer.OrdinalIgnoreCase))
            {
                foreach (var s in c.Store.SensorsOf(d, c.User).Where(s => s.TypeId == typeId))
                {
                    options.Add(new JObject
                    {
                        ["Value"] = d.Str("SerialNumber") + "." + s.Port + "." + s.TypeId,
                        ["Text"] = d.Str("DeviceName") + Dash + s.Port + " " + s.Description,
                    });
                }
            }
            return Reply.Json(options);
        }

        // Daily light integral per UTC day from StartDate to EndDate (inclusive): sum of PPFD x interval / 10^6.
        private static Reply GetDLIReport(Call c)
        {
            DateTime start = c.Args.RequiredDate("StartDate");
            DateTime end = c.Args.RequiredDate("EndDate");
            string[] id = c.Args.Required("SensorId").Split('.');
            if (end < start || id.Length != 3 || !int.TryParse(id[2], out int typeId))
            {
                throw new ApiException(400, "Expected StartDate <= EndDate and SensorId <serial>.<port>.<typeId>.");
            }
            var s = c.Store.FindSensor(c.Device(id[0]), c.User, id[1], typeId)
                ?? throw new ApiException(404, "No sensor " + c.Args.Str("SensorId") + ".");
            long from = J.EpochMs(start);
            long to = J.EpochMs(end.AddDays(1));
            const long day = 24 * 3600000L;
            var data = s.Points.Where(p => p.Ms >= from && p.Ms < to)
                .GroupBy(p => p.Ms - (p.Ms % day + day) % day)
                .OrderBy(g => g.Key)
                .Select(g => new JObject { ["X"] = g.Key, ["Y"] = Math.Round(g.Sum(p => p.Value) * s.IntervalSeconds / 1e6, 2, MidpointRounding.AwayFromZero) });
            return Reply.Json(new JObject { ["UnitName"] = "mol/m\u00b2/d", ["Data"] = new JArray(data) });
        }

        private static Reply GetMsrSensorsBySN(Call c)
        {
            var d = c.Device(c.Args.Required("serialNumber"));
            return Reply.Json(new JArray(c.Store.SensorsOf(d, c.User).Select(s => new JObject
            {
                ["DisplayName"] = s.Port + Dash + s.Description,
                ["PortSensorKey"] = s.Port + "." + s.TypeId,
                ["SensorDefaultUnitId"] = s.NativeUnit?.ToString(J.Inv) ?? s.Label, // a unit without an id is told by its name
                ["NickName"] = s.NickName,
            })));
        }

        // SensorSelect (repeated) = "<DeviceItem.Id>.<port>.<typeId>.<nickname>". One y-axis per distinct unit; a
        // third unit shares the second axis. Each series is thinned to MaxPoints; series without data are left out.
        private static Reply GetMultiStationReport(Call c)
        {
            DateTime start = c.Args.RequiredDate("StartDate");
            DateTime end = c.Args.RequiredDate("EndDate");
            if (end < start)
            {
                throw new ApiException(400, "EndDate is before StartDate.");
            }
            int maxPoints = Math.Max(1, J.AsInt(c.Args.Token("MaxPoints")) ?? 1000);
            long from = J.EpochMs(start);
            long to = J.EpochMs(end.AddDays(1));
            var axes = new List<JObject>();
            var axisUnits = new List<string>();
            var seriesList = new JArray();
            foreach (string select in c.Args.All("SensorSelect"))
            {
                string[] part = select.Split('.', 4);
                if (part.Length < 3 || !int.TryParse(part[0], out int deviceId) || !int.TryParse(part[2], out int typeId))
                {
                    throw new ApiException(400, "SensorSelect '" + select + "' is not <deviceId>.<port>.<typeId>.<nickname>.");
                }
                var d = c.Store.DevicesOf(c.CustomerId).FirstOrDefault(x => x.Int("Id") == deviceId)
                    ?? throw new ApiException(404, "No equipment with id " + deviceId + ".");
                var s = c.Store.FindSensor(d, c.User, part[1], typeId);
                var points = s?.Points.Where(p => p.Ms >= from && p.Ms < to).ToList() ?? new List<(long Ms, double Value)>();
                if (points.Count == 0)
                {
                    continue;
                }
                int step = (points.Count + maxPoints - 1) / maxPoints;
                int axis = axisUnits.IndexOf(s.Label);
                if (axis < 0 && axisUnits.Count < 2)
                {
                    axisUnits.Add(s.Label);
                    axes.Add(new JObject
                    {
                        ["Title"] = (s.GroupName ?? s.Description) + (s.Label == "" ? "" : " (" + s.Label + ")"),
                        ["Format"] = "{value}" + (s.Label == "" ? "" : " " + s.Label),
                    });
                    axis = axes.Count - 1;
                }
                else if (axis < 0)
                {
                    axis = 1;
                    axes[1]["Title"] = axes[1].Str("Title") + " / " + s.Description + (s.Label == "" ? "" : " (" + s.Label + ")");
                }
                string nick = part.Length > 3 && part[3].Trim() != "" ? part[3].Trim() : null;
                seriesList.Add(new JObject
                {
                    ["name"] = d.Str("DeviceName")?.Trim() + Dash + (nick ?? s.Description),
                    ["yAxis"] = axis,
                    ["data"] = Pairs(points.Where((p, i) => i % step == 0), s.Decimals),
                });
            }
            return Reply.Json(new JObject { ["YAxisAttributesList"] = new JArray(axes), ["SeriesList"] = seriesList });
        }
    }
}
