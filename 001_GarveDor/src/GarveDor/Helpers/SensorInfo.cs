using GarveDor.Models;
using GarveDor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarveDor.Helpers
{
    /// <summary>
    /// Sensor types by id, with the multi sensor lookups built from them.
    /// </summary>
    public sealed class SensorInfo
    {
        /// <summary>
        /// private constructor for SensorInfo
        /// </summary>
        /// <param name="map">the sensor types by id</param>
        private SensorInfo(Dictionary<int, SensorType> map)
        {
            Map = map;
            MultiSensorMap = new Dictionary<int, List<int>>();
            MultiSensorMapWs = new Dictionary<int, List<int>>();

            // A multi sensor lists its sensors in its combined instrument string. On a Pup they share one port;
            // on a station they take the following ports, and the sensor on the first port identifies them.
            foreach (var sensorType in map.Values.Where(s => !String.IsNullOrEmpty(s.SubSensorTypes)))
            {
                // SubSensorTypes must hold integer ids separated by ';'; anything else makes
                // int.Parse throw and the whole load fail.
                List<int> sensors = sensorType.SubSensorTypes.Split(';').Select(int.Parse).ToList();
                if (sensorType.IsPupSensor)
                {
                    MultiSensorMap[sensorType.Id] = sensors;
                }
                else
                {
                    // On a station the list starts with the multi sensor itself, e.g. type 50 with
                    // "51;52" gives [50, 51, 52], stored under both 50 and 51.
                    sensors.Insert(0, sensorType.Id);
                    MultiSensorMapWs[sensorType.Id] = sensors;
                    // A later type with the same first-port sensor overwrites this entry.
                    MultiSensorMapWs[sensors[1]] = sensors;
                }
            }
        }

        public Dictionary<int, SensorType> Map { get; private set; }
        public Dictionary<int, List<int>> MultiSensorMap { get; private set; }
        public Dictionary<int, List<int>> MultiSensorMapWs { get; private set; }
        private static Task<SensorInfo> _getInstanceTask;
        private static SensorInfo _instance;

        /// <summary>
        /// returns an instance of SensorInfo
        /// </summary>
        public static Task<SensorInfo> Instance
        {
            get
            {
                //if there is currently no instance then let's create it
                if ((_instance == null) || (_instance.Map.Count == 0))
                {
                    // An empty map counts as not loaded, so it is fetched again. Until the task
                    // finishes, every access starts another load.
                    _instance = null;
                    _getInstanceTask = CreateSensorInfo();
                }
                return _getInstanceTask;
            }
        }

        /// <summary>
        /// deallocate the instance of SensorInfo
        /// </summary>
        public static void Deallocate()
        {
            _instance = null;
        }

        /// <summary>
        /// true when the sensor type takes several ports of a station
        /// </summary>
        public bool IsMultiSensorWs(int sensorTypeId)
        {
            // True only for the multi sensor's own id; the first-port sensor maps to the same list
            // but fails the check on its first item.
            return MultiSensorMapWs.ContainsKey(sensorTypeId) && MultiSensorMapWs[sensorTypeId][0] == sensorTypeId;
        }

        private static async Task<SensorInfo> CreateSensorInfo()
        {
            //check if we already have it stored locally
            Dictionary<int, SensorType> newMap = Settings.SensorTypes;

            //if not lets go get it
            if (newMap == null)
            {
                var apiServices = new ApiServices();
                newMap = await apiServices.GetSensorInfoAsync();
                // Stored even when the fetch returns null, so the next load asks the server again.
                Settings.SensorTypes = newMap;
            }

            _instance = new SensorInfo(newMap ?? new Dictionary<int, SensorType>());
            return _instance;
        }
    }
}
