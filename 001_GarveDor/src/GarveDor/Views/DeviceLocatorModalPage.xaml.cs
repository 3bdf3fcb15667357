/*
 * A modal page where the user drags a pin on a hybrid map and saves the pin's position into the
 * GeoLocation passed to the constructor. While the page is shown, StartLocator reads the device
 * position and adds or moves a second, fixed pin for it. It then starts a timer whose Elapsed
 * handler calls StartLocator again on the main thread, so the position keeps refreshing.
 * StopLocator sets a flag so that a read still in progress schedules no new timer. Save writes the
 * pin's coordinates into _location, raises SaveResult and closes the modal.
 */
using System;
using System.Globalization;
using System.Timers;
using GarveDor.Helpers;
using GarveDor.Models;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceLocatorModalPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Raised only by Handle_Save, after _location has been updated, so handlers can read the
        /// new coordinates.
        /// </summary>
        public event EventHandler SaveResult;

        private Pin _locatorPin;
        private Pin _myLocatorPin;
        private GeoLocation _location;
        private Position _myLocation;
        private Timer _locateTimer;
        /// <summary>
        /// Set by StopLocator and cleared in OnAppearing; StartLocator checks it after its await.
        /// </summary>
        private bool _locatorStopped;

        #endregion

        #region Constructors

        public DeviceLocatorModalPage(ref GeoLocation location, string label = "Device Location")
        {
            InitializeComponent();

            _location = location;

            // Commas become dots so "41,5" parses under the invariant culture; unparsable input,
            // or both values within 0.000001 of zero (e.g. "0,0"), falls back to the fixed
            // coordinates below.
            if (!double.TryParse(location.Latitude.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) ||
                !double.TryParse(location.Longitude.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double lng) ||
                (Math.Abs(lat) < 0.000001 && Math.Abs(lng) < 0.000001))
            {
                lat = 41.739447;
                lng = -88.2278606;
            }

            Position position = new Position(lat, lng);

            // pin icon
            _locatorPin = new Pin
            {
                Type = PinType.Place,
                IsDraggable = true,
                Tag = "id_pin",
                Position = position,
                Label = label,
                ZIndex = 5
            };

            map.MapType = MapType.Hybrid;
            map.Pins.Add(_locatorPin);
            // Centres an animated half-mile view on the chosen position.
            map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(lat, lng), Distance.FromMiles(0.5)), true);
        }
        #endregion

        #region PageLifeCycle

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Must be cleared here: the flag stays set after an earlier OnDisappearing, and
            // without this reset no timer would be scheduled again.
            _locatorStopped = false;
            StartLocator();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            StopLocator();
        }

        #endregion

        #region Location

        private async void StartLocator()
        {
            // Each cycle creates a new timer below, so the previous one is released first.
            if (_locateTimer != null)
            {
                _locateTimer.Dispose();
            }

            GeoLocation gps = await Utility.GetLocationAsync();

            // A fix is used only when both coordinates parse; otherwise the button waits disabled
            // until the next tick.
            if (gps.Latitude != null &&
                double.TryParse(gps.Latitude.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                double.TryParse(gps.Longitude.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
            {
                _myLocation = new Position(lat, lng);

                if (_myLocatorPin == null)
                {
                    _myLocatorPin = new Pin
                    {
                        Type = PinType.Place,
                        Icon = BitmapDescriptorFactory.FromBundle("user.png"),
                        Position = _myLocation,
                        Tag = "id_mypin",
                        Label = "My location",
                        IsDraggable = false,
                        ZIndex = 1
                    };
                    map.Pins.Add(_myLocatorPin);
                }
                else
                {
                    // Pin updates are marshalled to the UI thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _myLocatorPin.Position = _myLocation;
                    });
                }

                LocateButton.IsEnabled = true;
                LocateButton.Text = "Move device to my location";
            }
            else
            {
                LocateButton.IsEnabled = false;
                LocateButton.Text = "Finding location...";
            }

            if (_locatorStopped)
            {
                return;   // The page closed while the location was read.
            }
            // System.Timers.Timer takes its interval in milliseconds.
            _locateTimer = new Timer(Constants.LocateTimerInterval);
            _locateTimer.Elapsed += _locateTimer_Elapsed;
            _locateTimer.Start();
        }

        private void StopLocator()
        {
            _locatorStopped = true;
            if (_locateTimer != null)
            {
                _locateTimer.Stop();
            }
        }

        private void _locateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stops the timer so each timer fires once; StartLocator creates the next timer only
            // after its read finishes, so reads never overlap.
            _locateTimer.Stop();

            // Elapsed runs on a worker thread, and StartLocator touches UI controls.
            Device.BeginInvokeOnMainThread(StartLocator);
        }
        #endregion

        #region Handle Method

        void Handle_Cancel(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void Handle_Save(object sender, System.EventArgs e)
        {
            // "F6" with the invariant culture gives six decimals with a dot, e.g. 12.3456789
            // becomes "12.345679".
            _location.Latitude = _locatorPin.Position.Latitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            _location.Longitude = _locatorPin.Position.Longitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            SaveResult?.Invoke(this, new EventArgs());
            Navigation.PopModalAsync();
        }

        void Handle_Clicked(object sender, System.EventArgs e)
        {
            // StartLocator enables LocateButton only after it has set _myLocation from a parsed
            // fix.
            _locatorPin.Position = _myLocation;
            map.MoveCamera(CameraUpdateFactory.NewPosition(_myLocation));
        }
        #endregion
    }
}
