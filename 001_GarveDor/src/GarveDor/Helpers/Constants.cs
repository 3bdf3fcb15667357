using System;

namespace GarveDor.Helpers
{
    /// <summary>
    /// BaseApiAddress rereads the environment variable on every access.
    /// </summary>
    public static class Constants
    {
        // The cloud web API. "API" is replaced by the host (Settings.Host); GARVEDOR_API points runs at a server.
        public static string BaseApiAddress => Environment.GetEnvironmentVariable("GARVEDOR_API") ?? "http://localhost:5080/API/";

        // How often the map refreshes "my location" (ms).
        public const double LocateTimerInterval = 5000;
    }
}
