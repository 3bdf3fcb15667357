using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveDor.Tests
{
    // The DLI and multi-sensor reports (issue 5).
    public class ReportTests
    {
        [Fact]
        public void DliChartsTheDailyLightIntegralOfTheReadingsInTheRange()
        {
            // A PAR sensor reading 100 µmol/m²/s all of one day and 200 all the next: 8.64 and 17.28 mol/m²/d.
            var readings = new JObject { ["Serial"] = "30100045", ["Port"] = "A", ["SensorTypeId"] = 40, ["Start"] = "2026-11-01T00:00:00Z", ["IntervalMinutes"] = 60,
                ["Values"] = new JArray(Enumerable.Repeat(100, 24).Concat(Enumerable.Repeat(200, 24))) };
            // Replaces the first readings of sensor type 40 with the series above: 48 hourly
            // values.
            using (var phone = new Phone(data => data["Readings"].First(r => (int)r["SensorTypeId"] == 40).Replace(readings)))
            {
                phone.LogIn();
                phone.Do("tap MenuButton", "tap Reports", "pick ReportPicker DLI Report", "tap DateRange", "pick Calendar 2026-11-01 2026-11-02", "tap tick");
                var screen = phone.Do("tap Pick Sensor", "pick SensorPicker North Field Station – A PAR Light", "tap Run Report");
                // Each day is 100 × 3,600 s × 24 = 8,640,000 µmol = 8.64 mol. The cumulative line
                // adds the days: 8.64 + 17.28 = 25.92.
                Assert.Contains("ColumnSeries DLI: 2 points, 11/01/2026 00:00 8.64 .. 11/02/2026 00:00 17.28 (axis DLI (mol/m²/d))", screen);
                Assert.Contains("LineSeries Cumulative: 2 points, 11/01/2026 00:00 8.64 .. 11/02/2026 00:00 25.92 (axis Cumulative DLI (mol/m²/d))", screen);

                // A range with no readings gives the No Data alert instead of a chart.
                screen = phone.Do("back", "tap DateRange", "pick Calendar 2026-10-01 2026-10-02", "tap tick", "tap Run Report");
                Assert.Contains("[alert] No Data: There is no data available during the date range selected.", screen);
            }
        }

        [Fact]
        public void MultiSensorReportRunsTheChosenSensorsOfTwoDevicesOnTwoAxes()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("tap MenuButton", "tap Reports", "pick ReportPicker Multi-Sensor Report");
                // The default range is seven days including today, so it starts six days back.
                Assert.Contains($"Date Range: {DateTime.Now.AddDays(-6):yyyy MMM d} to {DateTime.Now:yyyy MMM d}", screen);
                // Run Report stays disabled until a device is added.
                Assert.Contains("RunReport [Run Report] (disabled)", phone.Do("tap Run Report"));

                phone.Do("tap Add Device", "pick DevicePicker North Field Station (30100045)", "tap Add Device", "pick DevicePicker South Orchard Station (30100046)");
                // Temperature and humidity take both axes, so sensors in other units are disabled.
                // Unticking humidity frees its axis again.
                screen = phone.Do("swipe DeviceList#1", "tap ic_settings.png", "tap B – Temperature", "tap C – Relative Humidity");
                Assert.Contains("[ ] D – Rainfall (disabled)", screen);
                Assert.Contains("[ ] A – PAR Light (disabled)", screen);
                Assert.Contains("[ ] A – PAR Light\n", phone.Do("tap C – Relative Humidity"));
                // Ticks humidity again, which disables Rainfall, so the tap on it below changes
                // nothing and 2 sensors stay selected.
                phone.Do("tap C – Relative Humidity");
                // Soil moisture can still be ticked with both axes taken, so its unit shares one
                // of them.
                screen = phone.Do("tap D – Rainfall", "tap tick", "swipe DeviceList#2", "tap ic_settings.png", "tap C – Soil Moisture", "tap tick");
                Assert.Contains("#1 North Field Station | sn 30100045 | 2 sensors selected", screen);
                Assert.Contains("#2 South Orchard Station | sn 30100046 | 1 sensors selected", screen);

                screen = phone.Do("tap Run Report");
                Assert.Contains("LineSeries North Field Station – Air Temp: ", screen);
                Assert.Contains("LineSeries North Field Station – Relative Humidity: ", screen);
                Assert.Contains("LineSeries South Orchard Station – Row 4 VWC: ", screen);
                Assert.Contains("(axis Temperature (°F))", screen);
                Assert.Contains("(axis Relative Humidity (%))", screen);

                // Deleting a device drops its series from the next run.
                screen = phone.Do("back", "swipe DeviceList#1", "tap Delete", "tap Run Report");
                Assert.DoesNotContain("North Field Station", screen);
                Assert.Contains("LineSeries South Orchard Station – Row 4 VWC: ", screen);

                // With % taken by the other device, unticking °F frees its place again.
                screen = phone.Do("back", "tap Add Device", "pick DevicePicker North Field Station (30100045)", "swipe DeviceList#2", "tap ic_settings.png",
                    "tap C – Relative Humidity", "tap B – Temperature");
                Assert.Contains("[ ] D – Rainfall (disabled)", screen);
                Assert.Contains("[ ] D – Rainfall\n", phone.Do("tap B – Temperature"));
            }
        }
    }
}
