using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GarveDor.Helpers
{
    /// <summary>
    /// The master key of a device for a day: an HMAC of its serial number and the UTC day under the maker's
    /// secret. A key issued by support starts with a salt, which Generate(sn, key, day) keeps.
    /// </summary>
    public static class MasterHash
    {
        // The maker's secret is not part of this repository: each run uses a secret of its own, so neither a device
        // nor a key from support ever matches what is computed here.
        private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
        /// <summary>
        /// The first bytes of the key are kept as salt; a shorter key gives a shorter salt, and an
        /// empty key none.
        /// </summary>
        private const int SaltLength = 3;

        /// <summary>
        /// Today's hash with no salt: only the 32 bytes of the HMAC-SHA256.
        /// </summary>
        public static byte[] Generate(string serialNumber) => Generate(serialNumber, new byte[0], DateTime.UtcNow);

        public static byte[] Generate(string serialNumber, byte[] key, DateTime day)
        {
            var salt = key.Take(SaltLength).ToArray();
            using (var hmac = new HMACSHA256(Secret))
            {
                // Only the date part of day counts. The result is the salt followed by the MAC, so
                // a 3-byte salt gives 35 bytes.
                var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(serialNumber + ":" + day.ToString("yyyyMMdd") + ":" + Convert.ToBase64String(salt)));
                return salt.Concat(mac).ToArray();
            }
        }
    }
}
