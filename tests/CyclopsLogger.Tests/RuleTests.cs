using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CyclopsLoggerAndroid;
using Xunit;
using U = CyclopsLoggerAndroid.TemperatureUnits.UnitTypes;
using Mode = CyclopsLoggerAndroid.TemperatureDataXml.loggingModes;

namespace CyclopsLogger.Tests
{
    /// <summary>The rules the jobs rest on: unit conversion, the readings processor, the settings file.</summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// ReadingsList is static; NewData replaces it, so Dispose restores it.
        /// </summary>
        readonly ObservableCollection<TemperatureReading> _savedList = StaticData.ReadingsList;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own file.
        /// </summary>
        readonly string _file = Path.Combine(Path.GetTempPath(), "cyclops-rules-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            StaticData.ReadingsList = _savedList;
            // File.Delete does not throw if a test never wrote the file.
            File.Delete(_file);
        }

        // 0 °C = 32 °F = 273.15 K = 491.67 °R; 100 °C = 212 °F = 373.15 K = 671.67 °R
        [Theory]
        [InlineData(100, U.C, U.F, 212)]
        [InlineData(32, U.F, U.C, 0)]
        [InlineData(0, U.C, U.K, 273.15)]
        [InlineData(373.15, U.K, U.C, 100)]
        [InlineData(100, U.C, U.R, 671.67)]
        [InlineData(491.67, U.R, U.C, 0)]
        [InlineData(212, U.F, U.K, 373.15)]
        [InlineData(273.15, U.K, U.R, 491.67)]
        [InlineData(671.67, U.R, U.F, 212)]
        [InlineData(37.5, U.K, U.K, 37.5)]
        public void ConvertsBetweenUnits(double value, U from, U to, double expected)
        {
            // Equal to 9 decimals, since the 273.15 and 459.67 offsets leave tiny floating-point
            // error.
            Assert.Equal(expected, TemperatureUnits.Convert(value, from, to), 9);
        }

        static TemperatureData NewData()
        {
            // The list is replaced first so each test starts with no logged readings.
            StaticData.ReadingsList = new ObservableCollection<TemperatureReading>();
            return new TemperatureData();
        }

        // Each event: measurement type char, data mode char, reading in °C (the instrument's unit).
        static void Feed(TemperatureData data, CyclopsDevice device, string events)
        {
            // Events are split on single spaces. "IC100" is type 'I', mode 'C', 100 °C; "I150" is
            // mode '1' and 50 °C.
            foreach (string e in events.Split(' '))
                data.AddReading(double.Parse(e.Substring(2), CultureInfo.InvariantCulture),
                    (CyclopsDevice.MeasurementTypes)e[0], (CyclopsDevice.DataModes)e[1], device);
        }

        // Logged readings as instant/average/min/max, "m" for a MeltMaster (statistic) reading.
        static string Logged() => string.Join(" ", StaticData.ReadingsList.Select(r => string.Format(CultureInfo.InvariantCulture,
            "{0:0}/{1:0}/{2:0}/{3:0}{4}", r.ReadingTemperature, r.AverageTemperature, r.MinTemperature, r.MaxTemperature, r.IsMeltMaster ? "m" : "")));

        /// <summary>
        /// Rolling example: 100 then 200 give average 150, min 100, max 200.
        /// </summary>
        [Theory]
        // a long pull logs its first three readings at once, then each one, not the hold; a short pull logs only its hold
        [InlineData(true, Mode.Continuous, "IC100 IC200 IC300 IC400 IH500 IC50 IH70",
            "100/100/100/100 200/150/100/200 300/200/100/300 400/250/100/400 70/60/50/70")]
        // on release only the hold is logged, with the whole pull's rolling min/max/average
        [InlineData(true, Mode.OnRelease, "IC100 IC200 IC300 IC400 IH500 IC50 IH70", "500/300/100/500 70/60/50/70")]
        [InlineData(true, Mode.Continuous, "SH200", "200/0/0/0m")]
        // peak, average and valley stand alone: no rolling, the other values cleared; classic data goes through the buffer
        [InlineData(true, Mode.Continuous, "IC100 PH900 A1300 VC20 VC30 VC40", "0/0/0/900 0/300/0/0 0/0/20/0 0/0/30/0 0/0/40/0")]
        // logger off: only holds are logged, with the instant alone; burst readings are still processed
        [InlineData(false, Mode.Continuous, "IC100 IH200 PC900 I3300 I3500", "200/0/0/0 300/300/300/300 500/400/300/500")]
        public void LogsReadingsByModeAndTrigger(bool processing, Mode mode, string events, string expected)
        {
            var data = NewData();
            data.loggerProcessing = processing;
            data.LoggingMode = mode;
            Feed(data, new CyclopsDevice(), events);
            Assert.Equal(expected, Logged());
        }

        [Fact]
        public void ProcessorFromALoadedFileBuffersClassicPeaks()
        {
            NewData();
            // A processor built from loaded data, with processing on, not through the
            // parameterless constructor.
            var data = new TemperatureData(new TemperatureDataXml { loggerProcessing = true, temperatureReadingsList = StaticData.ReadingsList });
            Feed(data, new CyclopsDevice(), "PC900 PC910 PC920");
            Assert.Equal("0/0/0/900 0/0/0/910 0/0/0/920", Logged());
        }

        [Fact]
        public void UnitChangeConvertsHeldValuesAndLogKeepsEmptyValuesAndRestartsRolling()
        {
            var data = NewData();
            var device = new CyclopsDevice();
            Feed(data, device, "I150");
            // An out-of-range reading is logged with its value emptied, and stays 0 after
            // conversion.
            data.AddReading(new TemperatureReading { OutOfRange = true, ReadingTemperature = 999 });
            data.AddReading(new TemperatureReading { ReadingTemperature = 100, MinTemperature = 5, MaxTemperature = 300 });
            // In °F: 50 °C is 122, 100 °C is 212, 300 °C is 572.
            data.SetTemperatureUnits(U.F);
            Assert.Equal((212.0, 0.0, 5.0, 572.0), (data.ReadingInstant, data.ReadingAverage, data.ReadingMin, data.ReadingMax));
            Assert.Equal("122 0 212", string.Join(" ", StaticData.ReadingsList.Select(r => r.ReadingTemperature.ToString("0", CultureInfo.InvariantCulture))));
            Assert.All(StaticData.ReadingsList, r => Assert.Equal(U.F, r.TemperatureUnit));
            // "I1100" is 100 °C, which is 212 °F. Rolling restarted with the unit, so all four
            // values are 212.
            Feed(data, device, "I1100");
            Assert.EndsWith(" 212/212/212/212", Logged());
            Assert.Equal(U.F, StaticData.ReadingsList.Last().TemperatureUnit);
        }

        [Fact]
        public void RollingValuesReplaceTheHeldOnesWithTheLastLoggedInstant()
        {
            var data = NewData();
            // 300, 100, 200 give average 200, min 100, max 300. The instant comes from the last
            // logged reading (700), not the last rolling one.
            foreach (double t in new[] { 300.0, 100, 200 }) data.AddRolling(t);
            foreach (double t in new[] { 600.0, 700 }) data.AddReading(new TemperatureReading { ReadingTemperature = t });
            data.UpdateActiveToRolling();
            Assert.Equal((700.0, 200.0, 100.0, 300.0), (data.ReadingInstant, data.ReadingAverage, data.ReadingMin, data.ReadingMax));
        }

        [Fact]
        public void SettingsRoundTripReplacingALongerFile()
        {
            // A longer file is written first. A save that did not cut the old tail off would leave
            // broken XML behind.
            new SavedSettings { OfflineFileName = new string('x', 5000) }.SaveToFile(_file);
            var s = new SavedSettings { DisplayUnit = U.F, OfflineMode = true, OfflineFileName = "run.xml", TimedModeInterval = 17,
                displayedColumns = SavedSettings.DisplayedColumnsFlags.Instant | SavedSettings.DisplayedColumnsFlags.Route };
            s.SavedReadings.Add(new TemperatureReading { ReadingTemperature = 812.5, TemperatureUnit = U.K, LocationName = "Ladle 3" });
            s.ReadingData.LoggingMode = Mode.OnRelease;
            s.ReadingData.loggerProcessing = false;
            s.SavedActivation.CompanyName = "Acme";
            s.SaveToFile(_file);

            var l = SavedSettings.LoadFromFile(_file);
            Assert.Equal((U.F, true, "run.xml", 17, s.displayedColumns), (l.DisplayUnit, l.OfflineMode, l.OfflineFileName, l.TimedModeInterval, l.displayedColumns));
            var r = Assert.Single(l.SavedReadings);
            Assert.Equal((812.5, U.K, "Ladle 3"), (r.ReadingTemperature, r.TemperatureUnit, r.LocationName));
            Assert.Equal((Mode.OnRelease, false), (l.ReadingData.LoggingMode, l.ReadingData.loggerProcessing));
            Assert.Equal("Acme", l.SavedActivation.CompanyName);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<?xml version=\"1.0\"?><SavedSettings><DisplayUnit>F</DisplayUnit><SavedReadings><TemperatureReading><Readi")]
        public void MissingOrBrokenSettingsFileGivesDefaults(string content)
        {
            if (content != null) File.WriteAllText(_file, content);
            var s = SavedSettings.LoadFromFile(_file);
            Assert.Equal((U.C, SavedSettings.AllColumns, 0, false), (s.DisplayUnit, s.displayedColumns, s.SavedReadings.Count, s.OfflineMode));
        }
    }
}
