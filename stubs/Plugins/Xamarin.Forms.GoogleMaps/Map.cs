// Stand-in for Xamarin.Forms.GoogleMaps: a map is its pins, type and visible region; nothing draws, and
// the camera simply centres on what it is given.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.GoogleMaps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid,
    }

    public enum PinType
    {
        Generic,
        Place,
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Distance FromMiles(double miles) => new Distance(miles * 1609.344);
    }

    public sealed class MapSpan
    {
        MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }
        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public sealed class BitmapDescriptor
    {
        internal BitmapDescriptor(string file)
        {
            File = file;
        }

        public string File { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBundle(string bundleName) => new BitmapDescriptor(bundleName);
    }

    public sealed class CameraUpdate
    {
        internal CameraUpdate(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewPosition(Position position) => new CameraUpdate(position);
    }

    public class Pin
    {
        public PinType Type { get; set; }
        public Position Position { get; set; }
        public string Label { get; set; }
        public object Tag { get; set; }
        public bool IsDraggable { get; set; }
        public int ZIndex { get; set; }
        public BitmapDescriptor Icon { get; set; }
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public MapType MapType { get; set; }
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan, bool animate = true) => VisibleRegion = mapSpan;

        public void MoveCamera(CameraUpdate cameraUpdate) => VisibleRegion = MapSpan.FromCenterAndRadius(cameraUpdate.Position, VisibleRegion?.Radius ?? Distance.FromMiles(0.5));
    }
}
