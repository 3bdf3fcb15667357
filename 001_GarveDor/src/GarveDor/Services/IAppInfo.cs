/*
 * Declares the app and device details an implementation must supply, each as a string except the
 * integer SDK version.
 */
using Xamarin.Forms;

namespace GarveDor.Services
{
    public interface IAppInfo
    {
        string GetVersionNumber();
        string GetBuildNumber();
        string GetAppName();
        string GetCopyRight();
        string GetDeviceId();
        int GetSdkVersion();
    }
}
