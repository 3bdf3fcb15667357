/*
 * Loads the settings view. The customer name and account list come from the stored Settings, and
 * the unit groups come from the API service. Filtering is offered only when more than 20 accounts
 * are listed: 21 turns it on, while 20 or a null list leave it off. LoadData returns false when
 * the unit groups could not be fetched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.Helpers;

namespace GarveDor.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        public bool AllowFiltering
        {
            get => _AllowFiltering;
            set => SetPropertyValue(ref _AllowFiltering, value);
        }
        public string CustomerName
        {
            get => _CustomerName;
            set => SetPropertyValue(ref _CustomerName, value);
        }
        public List<UnitGroup> UnitGroups
        {
            get => _UnitGroups;
            set => SetPropertyValue(ref _UnitGroups, value);
        }
        public List<UserInfo.AccountInfo> AccountList
        {
            get => _AccountList;
            set => SetPropertyValue(ref _AccountList, value);
        }
        private bool _AllowFiltering;
        private string _CustomerName;
        private List<UnitGroup> _UnitGroups;
        private List<UserInfo.AccountInfo> _AccountList;
        public SettingsViewModel()
        {
        }

        public async Task<bool> LoadData()
        {
            CustomerName = Settings.CustomerName;
            UnitGroups = await _apiServices.GetUnitGroupsAsync(false);
            AccountList = Settings.AccountList;
            AllowFiltering = (AccountList != null && AccountList.Count > 20);
            OnViewModelChanged();
            return (UnitGroups != null);
        }

        /// <summary>
        /// Field initialisers run before the constructor, so the service is ready for LoadData even
        /// though it is declared last.
        /// </summary>
        readonly ApiServices _apiServices = new ApiServices();
    }
}
