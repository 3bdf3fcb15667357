// Stands in for Plugin.Geolocator.CrossGeolocator and its Android implementation: the GPS reports the
// position in GARVEDOR_POSITION ("lat,lon", invariant culture), read at each call; unset or unparsable: no fix.
using Plugin.Geolocator.Abstractions;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        static readonly Lazy<IGeolocator> _current = new Lazy<IGeolocator>(() => new GeolocatorImplementation());

        public static IGeolocator Current => _current.Value;
    }

    internal sealed class GeolocatorImplementation : IGeolocator
    {
        public double DesiredAccuracy { get; set; } = 100;

        public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            if (timeout.HasValue && timeout.Value <= TimeSpan.Zero && timeout.Value != Timeout.InfiniteTimeSpan)
                throw new ArgumentOutOfRangeException(nameof(timeout), "timeout must be greater than or equal to 0");
            if (token.HasValue && token.Value.IsCancellationRequested)
                return Task.FromCanceled<Position>(token.Value);

            var position = ReadFix(Environment.GetEnvironmentVariable("GARVEDOR_POSITION"));
            return position == null
                ? Task.FromException<Position>(new GeolocationException(GeolocationError.PositionUnavailable))
                : Task.FromResult(position);
        }

        static Position ReadFix(string text)
        {
            var parts = text?.Split(',');
            if (parts == null || parts.Length != 2)
                return null;
            if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                return null;
            if (!(latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180))
                return null;
            return new Position(latitude, longitude);
        }
    }
}
