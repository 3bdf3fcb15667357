using System.Linq;
using System.Threading.Tasks;
using GarveDor.Services;
using GarveDor.Views;
using Xamarin.Forms;

namespace GarveDor.Helpers
{
    /// <summary>
    /// Runs a web API command that needs a login. When it fails without a token, or the token no longer works and
    /// the stored credentials are refused, it shows the login page, waits for the login and runs the command again.
    /// </summary>
    public class CommandWithAuth
    {
        /// <summary>
        /// Returns true when the call succeeded; false makes ExecuteAsync try to log in and run it
        /// again.
        /// </summary>
        public delegate Task<bool> Command();

        /// <summary>
        /// Static so that every command failing at the same time waits on one shared login page
        /// instead of opening one each.
        /// </summary>
        private static TaskCompletionSource<bool> _login;
        private static LoginPage _loginPage;
        private readonly View _view;
        private readonly Command _command;
        private readonly bool _allowBluetooth;

        public CommandWithAuth(View view, Command command, bool allowBluetooth = false)
        {
            _view = view;
            _command = command;
            _allowBluetooth = allowBluetooth;
        }

        public async Task<bool> ExecuteAsync()
        {
            if (await _command())
            {
                return true;
            }
            // Without a token the stored credentials are not tried, and a failure goes straight to
            // the login page.
            if (Settings.Token != null)
            {
                // The token may have expired: log in again with the stored credentials.
                var response = await new ApiServices().LoginAsync(Settings.Host + "$" + Settings.UserName, Settings.Password);
                // A null Message is taken as a successful login, so the command is tried once
                // more.
                if (response.Message == null)
                {
                    return await _command();
                }
                if (response.Message != "Invalid login")
                {
                    return false;   // The server could not be reached, or the user's information could not be read.
                }
            }
            await LoginAsync();
            // Runs only once after the login; a second failure is returned as false without
            // another login.
            return await _command();
        }

        public Task<bool> ExecuteNoAuthAsync() => _command();

        // Shows the login page, or waits for the one already shown.
        private Task LoginAsync()
        {
            // A new page is also opened when the earlier one has left the modal stack without a
            // login.
            if (_login == null || !Application.Current.MainPage.Navigation.ModalStack.Contains(_loginPage))
            {
                // A login page closed without a login leaves its commands waiting for the next one.
                var login = _login = _login ?? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _loginPage = new LoginPage(_allowBluetooth);
                _loginPage.LoggedIn += (sender, e) =>
                {
                    // Cleared before completing, so a later failure opens a fresh page instead of
                    // reusing a finished task.
                    _login = null;
                    login.TrySetResult(true);
                };
                // Pushes the page on the navigation of the page holding the view, or on the main
                // page when none is found.
                Element page = _view;
                while (page != null && !(page is Page))
                {
                    page = page.Parent;
                }
                ((page as Page) ?? Application.Current.MainPage).Navigation.PushModalAsync(_loginPage);
            }
            return _login.Task;
        }
    }
}
