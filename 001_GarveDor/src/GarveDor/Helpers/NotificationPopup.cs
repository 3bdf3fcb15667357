using Xamarin.Forms;

namespace GarveDor.Helpers
{
    // Shows the App's "Notification" messages on a page while it is displayed.
    public class NotificationPopup
    {
        /// <summary>
        /// All the work is done by Utility.InitializeNotifications; the object keeps no state.
        /// </summary>
        public NotificationPopup(ContentPage page)
        {
            Utility.InitializeNotifications(page);
        }
    }
}
