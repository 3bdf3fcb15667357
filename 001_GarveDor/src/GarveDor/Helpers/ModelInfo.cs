using GarveDor.Models;
using GarveDor.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarveDor.Helpers
{
    /// <summary>
    /// Configuration models by id, loaded once from settings or from the web API.
    /// </summary>
    public sealed class ModelInfo
    {
        /// <summary>
        /// private constructor for ModelInfo
        /// </summary>
        /// <param name="map">the configuration models by id</param>
        private ModelInfo(Dictionary<int, ModelData> map)
        {
            Map = map;
        }

        public Dictionary<int, ModelData> Map { get; private set; }
        private static Task<ModelInfo> _getInstanceTask;
        private static ModelInfo _instance;

        /// <summary>
        /// returns an instance of ModelInfo
        /// </summary>
        public static Task<ModelInfo> Instance
        {
            get
            {
                //if there is currently no instance then let's create it
                if ((_instance == null) || (_instance.Map.Count == 0))
                {
                    // An empty map counts as not loaded, so an empty fetch is retried on the next
                    // access. _instance stays null until the task finishes, so every access until
                    // then starts another load.
                    _instance = null;
                    _getInstanceTask = CreateModelInfo();
                }
                return _getInstanceTask;
            }
        }

        /// <summary>
        /// deallocate the instance of ModelInfo
        /// </summary>
        public static void Deallocate()
        {
            // The next Instance access reloads from Settings.Models, which ResetVersion clears
            // before calling this.
            _instance = null;
        }

        private static async Task<ModelInfo> CreateModelInfo()
        {
            //check if we already have it stored locally
            Dictionary<int, ModelData> newMap = Settings.Models;

            //if not lets go get it
            if (newMap == null)
            {
                var apiServices = new ApiServices();
                newMap = await apiServices.GetModelInfoAsync();
                // Stored even when the fetch returns null, so the next load asks the server again.
                Settings.Models = newMap;
            }

            // A failed fetch leaves an empty map, which Instance treats as not loaded.
            _instance = new ModelInfo(newMap ?? new Dictionary<int, ModelData>());
            return _instance;
        }
    }
}
