using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace GarveDor.Helpers
{
    /// <summary>
    /// Soil items by id, with one name per soil type id for lookups.
    /// </summary>
    public sealed class SoilInfo
    {
        /// <summary>
        /// private constructor for SoilInfo
        /// </summary>
        /// <param name="soilInfo">the internal object to use for information</param>
        private SoilInfo(InternalSoilInfo soilInfo)
        {
            Map = soilInfo.Map;
            _SoilTypes = soilInfo.SoilTypes;
        }

        public Dictionary<int, List<SoilItem>> Map { get; private set; }
        private Dictionary<int, String> _SoilTypes;
        private static Task<SoilInfo> _getInstanceTask;
        private static SoilInfo _instance;

        /// <summary>
        /// returns an instance of SoilInfo
        /// </summary>
        public static Task<SoilInfo> Instance
        {
            get
            {
                //if there is currently no instance then let's create it
                if ((_instance == null) || (_instance.Map.Count == 0))
                {
                    // An empty map counts as not loaded, so it is fetched again. Until the task
                    // finishes, every access starts another load.
                    _instance = null;
                    _getInstanceTask = CreateSoilInfo();
                }
                return _getInstanceTask;
            }
        }

        /// <summary>
        /// deallocate the instance of SoilInfo
        /// </summary>
        public static void Deallocate()
        {
            // The next Instance access rebuilds from Settings.SoilTypes, which ResetVersion clears
            // before calling this.
            _instance = null;
        }

        /// <summary>
        /// returns the "nice" soil name for a given id, otherwise null
        /// </summary>
        /// <param name="soilTypeId"></param>
        /// <returns></returns>
        public string SoilName(int soilTypeId)
        {
            // Null for an id that appears in no list of Map.
            if (_SoilTypes.ContainsKey(soilTypeId))
                return _SoilTypes[soilTypeId];
            return null;
        }

        private static async Task<SoilInfo> CreateSoilInfo()
        {
            //getInstance could have been called multiple times so just return the instance
            if (_instance != null)
                return _instance;

            var internalData = new InternalSoilInfo();

            //check if we already have it stored locally
            Dictionary<int, List<SoilItem>> newMap = Settings.SoilTypes;

            //if not lets go get it
            if (newMap == null)
            {
                var apiServices = new ApiServices();
                newMap = await apiServices.GetSoilInfoAsync();
                // Stored even when the fetch returns null, so the next load asks the server again.
                Settings.SoilTypes = newMap;
            }

            // A failed fetch leaves an empty map, which Instance treats as not loaded and fetches
            // again.
            internalData.Map = newMap ?? new Dictionary<int, List<SoilItem>>();
            internalData.SoilTypes = new Dictionary<int, string>();
 
            //build the list of uniqu soil types we support
            foreach (var entry in internalData.Map)
            {
                foreach (var item in entry.Value)
                {
                    // An id listed under several keys keeps the first name met, in the
                    // dictionary's enumeration order.
                    if (!internalData.SoilTypes.ContainsKey(item.Id))
                    {
                        internalData.SoilTypes[item.Id] = item.Name;
                    }
                }
            }
            _instance = new SoilInfo(internalData);
            return _instance;
        }

        /// <summary>
        /// This class is used to help initialize the singleton with a startup condition
        /// publicaly you cannot set these values
        /// </summary>
        private class InternalSoilInfo
        {
            public Dictionary<int, List<SoilItem>> Map { get; set;}
            public Dictionary<int, string> SoilTypes { get; set;}
        }
    }
}
