// Stand-in for the GarveDor cloud web API: equipment of the selected customer. The equipment list and its
// sort orders, configuration status, cloud configuration (get and save), battery and setup-mode commands,
// write permission, the admins' serial-number search and the alert states.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public static class EquipmentRoutes
    {
        // The DeviceItem fields of an equipment row.
        private static readonly string[] _rowFields =
        {
            "Id", "DeviceName", "SerialNumber", "DeviceType", "FamilyType", "ModelNum", "ModelDescription", "BatteryLevel1",
            "BatteryLevel2", "SignalStrength", "LastUploadTime", "UploadInterval", "Status", "IgnoreBatteryLevels", "IsProvisioned",
            "ConfigReq", "HasCurrentConditions", "IsValnetraDevice", "CanConfigure", "HasCurrentConditionsConfigurable",
            "ParentSerialNumber", "ExpirationDate",
        };

        public static void Register(Dictionary<string, Route> routes)
        {
            routes.On("datahubmanager/GetEquipmentForCustomer", GetEquipment);
            routes.On("datahubmanager/GetConfigStatus", GetConfigStatus);
            routes.On("datahubmanager/GetConfiguration", GetConfiguration);
            routes.On("datahubmanager/SaveConfiguration", SaveConfiguration, write: true);
            routes.On("datahubmanager/IgnoreBatteryLevel", IgnoreBatteryLevel, write: true);
            routes.On("equipment/ResetBattery", ResetBattery, write: true);
            routes.On("equipment/CheckDeviceWritePerm", CheckDeviceWritePerm, write: true);
            routes.On("equipment/GlobalSearch", GlobalSearch);
            routes.On("deploymentmonitor/SetupMode", SetupMode, write: true);
            routes.On("alert/GetStatus", GetAlertStatus);
            routes.On("alert/CheckActiveAlerts", CheckActiveAlerts);
        }

        private static string Name(JObject d) => (d.Str("DeviceName") ?? "").Trim().ToLowerInvariant();

        private static JObject Row(JObject d)
        {
            var row = new JObject();
            foreach (string field in _rowFields)
            {
                row[field] = d.Get(field)?.DeepClone() ?? JValue.CreateNull();
            }
            return row;
        }

        // SortColumn nested (or empty) | battery | description | expiration | activity | model | sn; SortOrder asc | desc.
        private static Reply GetEquipment(Call c)
        {
            var devices = c.Store.DevicesOf(c.CustomerId).ToList();
            devices.ForEach(c.Store.Tick);
            string column = (c.Args.Str("SortColumn") ?? "").Trim().ToLowerInvariant();
            bool desc = J.Same(c.Args.Str("SortOrder")?.Trim(), "desc");
            Func<JObject, string> key = d => SortKey(d, column);
            var ordered = column == "" || column == "nested" ? Nested(devices)
                : (desc ? devices.OrderByDescending(key, StringComparer.Ordinal) : devices.OrderBy(key, StringComparer.Ordinal)).ThenBy(Name, StringComparer.Ordinal);
            return Reply.Json(new JArray(ordered.Select(Row)));
        }

        // Keys compare as ordinal strings, so numbers are zero-padded.
        private static string SortKey(JObject d, string column) => column switch
        {
            "battery" => ((d.Int("BatteryLevel1") ?? -1) + 1).ToString("D4", J.Inv),
            "expiration" => d.Str("ExpirationDate") ?? "",
            "activity" => (d.Long("LastUploadTime") ?? 0).ToString("D12", J.Inv),
            "model" => d.Str("ModelNum") ?? "",
            "sn" => (d.Str("SerialNumber") ?? "").ToUpperInvariant(),
            _ => Name(d),
        };

        // Retrievers first, each top-level device followed by the devices whose ParentSerialNumber names it.
        private static IEnumerable<JObject> Nested(List<JObject> devices)
        {
            var result = new List<JObject>();
            void Add(JObject d)
            {
                if (result.Contains(d))
                {
                    return;
                }
                result.Add(d);
                foreach (var child in devices.Where(x => J.Same(x.Str("ParentSerialNumber"), d.Str("SerialNumber"))).OrderBy(Name, StringComparer.Ordinal))
                {
                    Add(child);
                }
            }
            bool IsTop(JObject d) => !devices.Any(p => J.Same(p.Str("SerialNumber"), d.Str("ParentSerialNumber")));
            foreach (var d in devices.Where(IsTop).OrderBy(d => d.Str("DeviceType") == "Retriever" ? 0 : 1).ThenBy(Name, StringComparer.Ordinal))
            {
                Add(d);
            }
            devices.ForEach(Add);
            return result;
        }

        private static Reply GetConfigStatus(Call c)
        {
            var d = c.Device(c.Args.Required("SerialNumber"));
            c.Store.Tick(d);
            bool pending = d.Bool("ConfigReq");
            return Reply.Json(new JObject
            {
                ["Status"] = pending ? "Configuration pending " : "Configuration sent ",
                ["StatusType"] = pending ? "warning" : "ok",
                ["Timestamp"] = d.Long("ConfigSentTime"),
                ["LastUploadTime"] = d.Long("LastUploadTime"),
            });
        }

        private static Reply GetConfiguration(Call c)
        {
            var d = c.Device(c.Args.Required("SerialNumber"));
            var cfg = d.Obj("Configuration");
            c.Store.RefreshEquipment(d, cfg);
            cfg.Set("Version", c.Store.Version);
            return Reply.Json(cfg);
        }

        // Stores the configuration as sent (completed where it lacks something); the device takes its name,
        // model and upload interval from it.
        private static Reply SaveConfiguration(Call c)
        {
            var d = c.Device(c.Args.Required("SerialNumber"));
            if (!(c.Args.Token("Configuration") is JObject sent))
            {
                throw new ApiException(400, "Configuration must be a DeviceConfiguration object.");
            }
            var cfg = (JObject)sent.DeepClone();
            string type = d.Str("DeviceType");
            var model = c.Store.ModelById(cfg.Obj("CustomerEquipment")?.Obj("CfgModel")?.Int("ID"));
            if (model != null && model.Str("ModelNum") != d.Str("ModelNum"))
            {
                d.Set("ModelNum", model.Str("ModelNum"));
                d.Set("ModelDescription", model.Str("Description"));
            }
            var section = cfg.Obj(Store.SectionOf(type));
            string name = section?.Str("Name")?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                d.Set("DeviceName", name);
            }
            // A Pup's UploadInterval is its Digi address unless its model needs an upload interval.
            int upload = J.AsInt(section?.Get("UploadInterval")) ?? 0;
            if (upload > 0 && (Store.SectionOf(type) != "Pup" || (c.Store.ModelByNum(d.Str("ModelNum"))?.Bool("NeedsUploadInterval") ?? false)))
            {
                d.Set("UploadInterval", upload);
            }
            d.Set("Configuration", c.Store.NormalizeConfig(d, cfg));
            d.Set("ConfigSentTime", c.Store.NowS);
            return Reply.Empty();
        }

        private static Reply IgnoreBatteryLevel(Call c)
        {
            var d = c.Device(c.Args.Required("serialNumber"));
            d.Set("IgnoreBatteryLevels", c.Args.RequiredBool("isIgnored"));
            return Reply.Empty();
        }

        private static Reply ResetBattery(Call c)
        {
            c.Device(c.Args.Required("serialNumber")).Set("BatteryLevel1", 100);
            return Reply.Empty();
        }

        // Any of the user's customers counts, not only the selected one (admins: any customer).
        private static Reply CheckDeviceWritePerm(Call c)
        {
            var d = c.Store.DeviceBySerial(c.Args.Required("SerialNumber"));
            if (d == null || !c.Store.CanUse(c.User, d.Str("CustomerId")))
            {
                throw new ApiException(403, "No write permission for this device.");
            }
            return Reply.Empty();
        }

        // Always 200 with a DeviceInfo object; NoEquipmentFound when no customer has the serial.
        private static Reply GlobalSearch(Call c)
        {
            if (!c.User.Bool("IsAdmin"))
            {
                throw new ApiException(403, "Only administrators can search all customers.");
            }
            string search = c.Args.Str("SearchString")?.Trim() ?? "";
            var d = search == "" ? null : c.Store.DeviceBySerial(search);
            var info = new JObject { ["SearchString"] = search, ["NoEquipmentFound"] = d == null, ["EquipmentFound"] = d != null };
            if (d == null)
            {
                return Reply.Json(info);
            }
            long? last = d.Long("LastUploadTime");
            string lastText = last.HasValue ? J.FromMs(last.Value * 1000).ToString("yyyy-MM-dd HH:mm", J.Inv) : "Never";
            string expires = d.Str("ExpirationDate") ?? "";
            bool dated = DateTime.TryParse(expires, J.Inv, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime exp);
            info.Merge(new JObject
            {
                ["EquipmentName"] = d.Str("DeviceName"), ["SerialNumber"] = d.Str("SerialNumber"),
                ["CustomerName"] = c.Store.FindCustomer(d.Str("CustomerId"))?.Str("Name") ?? "",
                ["CustomerId"] = int.TryParse(d.Str("CustomerId"), out int id) ? id : 0,
                ["ModelDescription"] = d.Str("ModelDescription"), ["Expires"] = expires,
                ["DaysUntilExpiration"] = dated ? (int)(exp.Date - DateTime.UtcNow.Date).TotalDays : 0,
                ["ConfigurationHref"] = "/Equipment/Configure/" + d.Str("SerialNumber"),
                ["Offline"] = !last.HasValue || c.Store.NowS - last.Value > 5 * 60 * (d.Int("UploadInterval") ?? 15),
                ["LastActivity"] = lastText, ["DiagDateTime"] = lastText,
                ["ModemSerialNumber"] = d.Str("ModemSerialNumber") ?? "", ["NetworkName"] = d.Str("NetworkName") ?? "",
                ["ModemAddress"] = d.Str("ModemAddress") ?? "", ["ModemType"] = d.Str("ModemType") ?? "",
                ["SigFoxId"] = J.AsString(d.Obj("Configuration")?.Obj("CustomerEquipment")?.Arr("SigFoxIds")?.FirstOrDefault()) ?? "",
            });
            return Reply.Json(info);
        }

        // isActive: R/X -> W (S after the modem's next call); false: S/W -> X (R after the next call).
        private static Reply SetupMode(Call c)
        {
            var d = c.Device(c.Args.Required("serialNumber"));
            bool active = c.Args.RequiredBool("isActive");
            string status = d.Str("Status") ?? "R";
            if (active && (status == "R" || status == "X"))
            {
                status = "W";
            }
            else if (!active && (status == "S" || status == "W"))
            {
                status = "X";
            }
            d.Set("Status", status);
            return Reply.Json(new JObject { ["Status"] = status });
        }

        #region Alerts

        // An alert is active when it is enabled and the sensor's latest reading is past its threshold
        // (Condition "above", the default, or "below"; Threshold in the sensor's native unit).
        private static JObject AlertState(Call c, JObject device, JObject alert)
        {
            int typeId = alert.Int("SensorTypeId") ?? 0;
            var sensor = c.Store.FindSensor(device, c.User, alert.Str("Port") ?? "A", typeId);
            var type = c.Store.SensorType(typeId);
            bool below = J.Same(alert.Str("Condition"), "below");
            bool enabled = alert.Bool("IsEnabled", true);
            double threshold = alert.Dbl("Threshold") ?? 0;
            double shown = sensor?.ToUnit(threshold) ?? threshold;
            string label = sensor?.Label ?? type?.Str("DefaultUnits") ?? "";
            double? latest = sensor?.Latest;
            return new JObject
            {
                ["SensorName"] = alert.Str("SensorName") ?? sensor?.Name ?? type?.Str("Description") ?? "Sensor " + typeId,
                ["IsEnabled"] = enabled,
                ["IsActive"] = enabled && latest.HasValue && (below ? latest < shown : latest > shown),
                ["AlertCfgId"] = alert.Int("Id") ?? 0,
                ["AlertThreshold"] = (below ? "< " : "> ") + J.Format(shown, sensor?.Decimals ?? 1) + (label == "" ? "" : " " + label),
            };
        }

        // The selected customer's logging devices (and any other device with alerts), by name.
        private static JArray AlertStatus(Call c)
        {
            var list = new JArray();
            foreach (var d in c.Store.DevicesOf(c.CustomerId).OrderBy(Name, StringComparer.Ordinal))
            {
                var alerts = c.Store.Alerts.OfType<JObject>().Where(a => J.Same(a.Str("Serial"), d.Str("SerialNumber"))).ToList();
                if (alerts.Count == 0 && !d.Bool("HasCurrentConditions"))
                {
                    continue;
                }
                list.Add(new JObject
                {
                    ["DeviceName"] = d.Str("DeviceName"),
                    ["SerialNumber"] = d.Str("SerialNumber"),
                    ["AlertStates"] = new JArray(alerts.Select(a => AlertState(c, d, a))),
                });
            }
            return list;
        }

        private static Reply GetAlertStatus(Call c) => Reply.Json(AlertStatus(c));

        private static Reply CheckActiveAlerts(Call c) => Reply.Json(new JObject
        {
            ["Count"] = AlertStatus(c).SelectMany(d => d["AlertStates"]).Count(s => (bool)s["IsActive"]),
        });

        #endregion
    }
}
