using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    // Unit preferences without a login: the anonymous unit groups, showing the choices stored on the phone.
    public class BluetoothSettingsViewModel : BaseViewModel
    {
        private readonly ApiServices _apiServices = new ApiServices();
        private List<UnitGroup> _UnitGroups;

        public List<UnitGroup> UnitGroups { get => _UnitGroups; set => SetPropertyValue(ref _UnitGroups, value); }

        public async Task<bool> LoadData()
        {
            var unitGroups = await _apiServices.GetUnitGroupsAsync(true);
            if (unitGroups != null)
            {
                var preferred = (await PreferredUnitInfo.Instance).Map;
                foreach (var unitGroup in unitGroups)
                {
                    var unit = unitGroup.Units.FirstOrDefault(u => preferred.ContainsKey(u.Id));
                    unitGroup.SelectedId = unit == null ? 0 : preferred[unit.Id].Id;
                }
            }
            UnitGroups = unitGroups;
            OnViewModelChanged();
            return unitGroups != null;
        }
    }
}
