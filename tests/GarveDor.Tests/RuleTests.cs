using System.Reflection;
using GarveDor.Helpers;
using GarveDor.Models;
using Xunit;

namespace GarveDor.Tests
{
    // The rules the jobs rest on: renewing a login, configuration headers, escaped fields, units, command keys.
    public class RuleTests
    {
        [Fact]
        public void AnExpiredTokenIsRenewedWithTheStoredLoginAndRefusedCredentialsShowTheLoginPage()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var token = Settings.Token;
                // Clears the server's issued tokens by reflection, so the app's token is refused.
                // The refresh then has to log in again with the stored login and keep a new token.
                var tokens = (System.Collections.IDictionary)typeof(GarveDor.Server.Store).GetField("_tokens", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(phone.Store);
                tokens.Clear();
                Assert.Contains("#7 North Field Station", phone.Do("refresh PullToRefresh"));
                Assert.NotEqual(token, Settings.Token);

                tokens.Clear();
                // With the stored password now wrong, renewal fails and the app falls back to the
                // login page.
                phone.Store.FindUser("grower@example.com")["Password"] = "changed";
                Assert.StartsWith("== LoginPage", phone.Do("refresh PullToRefresh"));
            }
        }

        [Fact]
        public void ConfigurationHeadersNotYetSyncedOrBrokenAreRefused()
        {
            // A header starting with $IC rather than %HC gets the not-synced message.
            var result = new DeviceConfiguration().InitCfgFromHeader("$IC;3010;Mast;0;0;0;30;15;UTC;1;1;60;1;18;1;1A2B").Result;
            Assert.Equal(OperationResult.OperationStatusType.Error, result.Status);
            Assert.Equal("The device has not yet synced the configuration.  Please try again.", result.Message);

            // A non-numeric field fails with no message.
            result = new DeviceConfiguration().InitCfgFromHeader("%HC;3010;Mast;0;0;0;thirty;15;UTC;1;1;60;1;18;1;1A2B").Result;
            Assert.Equal(OperationResult.OperationStatusType.Error, result.Status);
            Assert.Null(result.Message);

            // A three-digit second field is refused as well.
            result = new DeviceConfiguration().InitCfgFromHeader("%HC;301;Mast;0;0;0;30;15;UTC;1;1;60;1;18;1;1A2B").Result;
            Assert.Equal(OperationResult.OperationStatusType.Error, result.Status);
        }

        [Fact]
        public void DelimitedFieldsUnescapeSeparatorsAndBackslashesAndKeepEmptyOnes()
        {
            // \; gives a semicolon, \\ a backslash and ;; an empty field. The trailing \\ is a
            // backslash, not an escaped end.
            Assert.Equal(new[] { "apn;x", @"us\er", "", @"p;w\" }, Utility.ParseDelimitedString(@"apn\;x;us\\er;;p\;w\\"));
        }

        [Fact]
        public void UnitsConvertOnlyNumbersBetweenKnownUnits()
        {
            // (65.3 − 32) × 5 / 9 = 18.5.
            Assert.True(UnitConversion.Convert("65.3", 1, 2, out var celsius));
            Assert.Equal("18.5", celsius);
            // 1.5 × 25.4 = 38.1.
            Assert.True(UnitConversion.Convert("1.5", 12, 13, out var millimetres));
            Assert.Equal("38.1", millimetres);
            Assert.True(UnitConversion.Convert("1", 33, 25, out var kilometresPerHour));
            Assert.Equal("4", kilometresPerHour);
            // A pair without a conversion returns false and hands the input back unchanged, and so
            // does a value that is not a number.
            Assert.False(UnitConversion.Convert("65.3", 1, 13, out var unchanged));
            Assert.Equal("65.3", unchanged);
            Assert.False(UnitConversion.Convert("--", 1, 2, out unchanged));
            Assert.Equal("--", unchanged);
        }

        [Fact]
        public void CommandKeysNotMadeForTheDeviceAreRefused()
        {
            // Null, too short, non-alphanumeric, and twelve letters not made for this serial are
            // all refused.
            Assert.False(DebugKey.Validate("30100045", null));
            Assert.False(DebugKey.Validate("30100045", "AAAAAAAA"));
            Assert.False(DebugKey.Validate("30100045", "!!!!!!!!!!!!"));
            Assert.False(DebugKey.Validate("30100045", "AAAAAAAAAAAA"));
        }
    }
}
