using System.Collections.Generic;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.Helpers
{
    /// <summary>
    /// The units the user prefers: maps each native unit id to the unit chosen for its group.
    /// </summary>
    public sealed class PreferredUnitInfo
    {
        /// <summary>
        /// useNewSelection reads NewSelectedId (the choices just made) instead of SelectedId.
        /// </summary>
        private PreferredUnitInfo(List<UnitGroup> unitGroups, bool useNewSelection)
        {
            Map = new Dictionary<int, UnitGroup.Unit>();
            foreach (var unitGroup in unitGroups)
            {
                // A group with no units or no matching selection adds nothing, so its units stay
                // in their native unit.
                var selected = unitGroup.Units?.Find(u => u.Id == (useNewSelection ? unitGroup.NewSelectedId : unitGroup.SelectedId));
                if (selected == null)
                {
                    continue;   // Use the native unit.
                }
                foreach (var unit in unitGroup.Units)
                {
                    // Every unit of the group, the selected one included, maps to the selection,
                    // e.g. with F and C and C selected, both ids map to C.
                    Map[unit.Id] = selected;
                }
            }
        }

        public Dictionary<int, UnitGroup.Unit> Map { get; private set; }
        private static Task<PreferredUnitInfo> _getInstanceTask;
        private static PreferredUnitInfo _instance;

        /// <summary>
        /// returns an instance of PreferredUnitInfo, from the user's unit groups when nothing was set here
        /// </summary>
        public static Task<PreferredUnitInfo> Instance
        {
            get
            {
                // Unlike the other caches, an empty map is kept; only Deallocate makes the next
                // access reload.
                if (_instance == null)
                {
                    _getInstanceTask = CreatePreferredUnitInfo();
                }
                return _getInstanceTask;
            }
        }

        /// <summary>
        /// deallocate the instance of PreferredUnitInfo
        /// </summary>
        public static void Deallocate()
        {
            _instance = null;
        }

        /// <summary>
        /// stores the choices just made in these unit groups
        /// </summary>
        public static void Set(List<UnitGroup> unitGroups)
        {
            // Replaces the cache at once without the server, so Instance returns these choices
            // right away.
            _instance = new PreferredUnitInfo(unitGroups, true);
            _getInstanceTask = Task.FromResult(_instance);
        }

        private static async Task<PreferredUnitInfo> CreatePreferredUnitInfo()
        {
            // Passes true when no one is logged in.
            var unitGroups = await new ApiServices().GetUnitGroupsAsync(Settings.Token == null);
            _instance = new PreferredUnitInfo(unitGroups ?? new List<UnitGroup>(), false);
            return _instance;
        }
    }
}
