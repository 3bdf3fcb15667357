using System.ComponentModel;


namespace GarveDor.Models
{
    public class AppInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until a listener subscribes, and the ?. in each setter skips the call in that
        /// case.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        private string _versionNumber;
        private string _appName;
        private string _copyRight;
        private string _buildNumber;

        public string AppName
        {
            get => _appName;
            set { _appName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppName))); }
        }

        public string CopyRight
        {
            get => _copyRight;
            set { _copyRight = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyRight))); }
        }

        public string VersionNumber
        {
            get => _versionNumber;
            set { _versionNumber = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VersionNumber))); }
        }
        
        public string BuildNumber
        {
            get => _buildNumber;
            set { _buildNumber = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BuildNumber))); }
        }
    }
}
