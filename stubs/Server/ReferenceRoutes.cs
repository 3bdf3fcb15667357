// Stand-in for the GarveDor cloud web API: the reference ("info feed") data every user shares and the utility
// routes. Sensor types, configuration models, port rules, soil types, time zones, version and altitude.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public static class ReferenceRoutes
    {
        private static readonly string[] _sensorTypeFields =
        {
            "Id", "Description", "SensorCode", "Technology", "MeasurementInterval", "ChannelMask", "IsPupSensor",
            "DefaultUnitId", "DefaultUnits", "Image", "SubSensorTypes",
        };

        public static void Register(Dictionary<string, Route> routes)
        {
            routes.On("utility/GetVersion", c => Reply.Json(new JObject { ["Version"] = c.Store.Version }), anonymous: true);
            routes.On("utility/GetAltitude", GetAltitude);
            routes.On("datahubmanager/SensorType", SensorTypes, anonymous: true);
            routes.On("datahubmanager/GetCfgModels", c => Reply.Json(c.Store.Models), anonymous: true);
            routes.On("datahubmanager/GetAllCfgRulesAllModels", c => Reply.Json(c.Store.Data.Obj("PortRules")), anonymous: true);
            routes.On("equipment/GetAllSoilTypes", c => Reply.Json(c.Store.Data.Obj("SoilTypes")), anonymous: true);
            routes.On("equipment/GetTimeZoneInfo", c => Reply.Json(c.Store.Data.Arr("TimeZones")), anonymous: true);
        }

        // Every field of the catalogue, always present (null when the data leaves it out), PascalCase.
        private static Reply SensorTypes(Call c)
        {
            var list = new JArray();
            foreach (var type in c.Store.SensorTypes)
            {
                var item = new JObject();
                foreach (string field in _sensorTypeFields)
                {
                    item[field] = ((JObject)type).Get(field)?.DeepClone() ?? JValue.CreateNull();
                }
                list.Add(item);
            }
            return Reply.Json(list);
        }

        // No elevation service can be reached here, so the altitude (metres) comes from a fixed, smooth made-up
        // terrain: the same latitude and longitude always give the same answer.
        private static Reply GetAltitude(Call c)
        {
            double lat = c.Args.RequiredDouble("latitude");
            double lon = c.Args.RequiredDouble("longitude");
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            {
                throw new ApiException(400, "The location is out of range.");
            }
            double r = Math.PI / 180;
            double altitude = 250 + 180 * Math.Sin(lat * 3 * r) * Math.Cos(lon * 2 * r) + 60 * Math.Sin((lat + lon) * 7 * r);
            return Reply.Json(new JObject { ["altitude"] = Math.Round(Math.Max(0, altitude), 1) });
        }
    }
}
