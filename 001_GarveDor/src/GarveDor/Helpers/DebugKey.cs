using System;
using System.Linq;

namespace GarveDor.Helpers
{
    /// <summary>
    /// Checks a command interface key from support: 12 characters, the Base64 of the first 9 bytes of the
    /// device's master hash on one of the last four days.
    /// </summary>
    public static class DebugKey
    {
        public static bool Validate(string serialNumber, string key)
        {
            // Twelve Base64 characters without padding decode to exactly 9 bytes, the length
            // compared below.
            if (key == null || key.Length != 12)
            {
                return false;
            }
            byte[] keyBytes;
            try
            {
                keyBytes = Convert.FromBase64String(key);
            }
            catch (FormatException)
            {
                return false;
            }
            // Today and the three days before it, in UTC, so a key stays valid for up to four
            // days.
            for (int i = 0; i < 4; i++)
            {
                if (MasterHash.Generate(serialNumber, keyBytes, DateTime.UtcNow.AddDays(-i)).Take(9).SequenceEqual(keyBytes))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
