// Stand-in helper (no real counterpart): the folder that holds the phone's persisted state.
using System;
using System.IO;

namespace Plugin.Settings
{
    internal static class GarveDorHome
    {
        /// <summary>
        /// GARVEDOR_HOME, read at each call; unset or empty: LocalApplicationData/GarveDor.
        /// </summary>
        public static string Folder
        {
            get
            {
                var home = Environment.GetEnvironmentVariable("GARVEDOR_HOME");
                if (string.IsNullOrWhiteSpace(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveDor");
                return home;
            }
        }

        public static string PathOf(string fileName)
        {
            return Path.Combine(Folder, fileName);
        }
    }
}
