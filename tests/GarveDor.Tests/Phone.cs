// Test helper: starts the app as Android does (MainActivity.OnCreate), with a fresh phone, against the web API
// stand-in on loopback, and drives it through the text screen.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarveDor.Droid;
using GarveDor.Helpers;
using GarveDor.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Platform.Android;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarveDor.Tests
{
    /// <summary>
    /// One per test, disposed at the end. Environment variables and static caches are process-wide,
    /// which is why tests run one at a time.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        readonly WebApplication _server;
        /// <summary>
        /// Captured before OnCreate can replace this thread's synchronization context, so that
        /// Dispose can put it back.
        /// </summary>
        readonly SynchronizationContext _previous = SynchronizationContext.Current;

        // data: changes to the sample data of the web API; loggers: changes to the sample simulated loggers.
        public Phone(Action<JObject> data = null, Action<JObject> loggers = null, string position = null)
        {
            // A new directory for each phone, so no settings or files carry over from another
            // test.
            Home = Directory.CreateTempSubdirectory("garvedor").FullName;
            Environment.SetEnvironmentVariable("GARVEDOR_HOME", Home);
            Environment.SetEnvironmentVariable("GARVEDOR_LOGGERS", Write("loggers.json", loggers));
            Environment.SetEnvironmentVariable("GARVEDOR_POSITION", position);
            // Port 0 lets the system choose a free port. The real address is only known after
            // StartAsync, so GARVEDOR_API is set afterwards, before the app starts.
            _server = GarveDor.Server.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Write("data.json", data) });
            _server.StartAsync().Wait();
            Environment.SetEnvironmentVariable("GARVEDOR_API", _server.Urls.First() + "/API/");

            // The app's caches and the simulated loggers live as long as the process: each phone starts afresh.
            SoilInfo.Deallocate();
            SensorInfo.Deallocate();
            ModelInfo.Deallocate();
            PreferredUnitInfo.Deallocate();
            Plugin.BLE.Simulation.SimulatedLoggers.Reload();

            FormsAppCompatActivity.Interactive = false;
            var activity = new MainActivity();
            // OnCreate is not public, so it is called by reflection. A null bundle means no saved
            // state, which gives a fresh start.
            typeof(MainActivity).GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(activity, new object[] { null });
            Screen = activity.Screen;
        }

        public string Home { get; }
        public TextScreen Screen { get; }
        public Store Store => _server.Services.GetRequiredService<Store>();

        /// <summary>
        /// StopAsync runs on the thread pool, away from the synchronization context the app left on
        /// this thread, which a blocking Wait could otherwise deadlock.
        /// </summary>
        public void StopServer() => System.Threading.Tasks.Task.Run(() => _server.StopAsync()).Wait();

        // Runs commands on the text screen and returns the screen after the last one.
        public string Do(params string[] commands)
        {
            // With no commands this only returns the current screen.
            var shown = Screen.Show();
            foreach (var command in commands)
            {
                shown = Screen.Do(command);
            }
            return shown;
        }

        public string LogIn(string user = "grower@example.com", string password = "grow123")
        {
            return Do("type Email " + user, "type Password " + password, "tap Login");
        }

        // Shows the screen until it holds the text, as a user waits for a device.
        public string Until(string text, int seconds = 20) => Until(shown => shown.Contains(text), seconds);

        public string Until(Func<string, bool> shows, int seconds = 20)
        {
            var shown = Screen.Show();
            // Polls every 200 ms. On timeout it returns the last screen, so the caller's assertion
            // fails showing what was there.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !shows(shown) && DateTime.UtcNow < end; shown = Screen.Show())
            {
                Thread.Sleep(200);
            }
            return shown;
        }

        // On the Bluetooth picker: scans, connects to the logger in that row and taps one of its actions.
        public string Connect(int row, string action)
        {
            return Do("tap ScanToggle", $"tap BtDevices#{row}", $"swipe BtDevices#{row}", "tap " + action);
        }

        public static Plugin.BLE.Simulation.SimulatedLogger Logger(string serial) => Plugin.BLE.Simulation.SimulatedLoggers.Find(serial);

        /// <summary>
        /// Copies a sample file from the test output into Home, applies the callback if one is
        /// given, and returns the new path.
        /// </summary>
        string Write(string name, Action<JObject> change)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)));
            change?.Invoke(json);
            var path = Path.Combine(Home, name);
            File.WriteAllText(path, json.ToString());
            return path;
        }

        public void Dispose()
        {
            // The context is restored before waiting, so the stop does not wait on the app's
            // context.
            SynchronizationContext.SetSynchronizationContext(_previous);
            _server.StopAsync().Wait();
        }
    }
}
