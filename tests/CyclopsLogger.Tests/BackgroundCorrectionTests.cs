using System.Linq;
using CyclopsLoggerAndroid;
using Xunit;

namespace CyclopsLogger.Tests
{
    public class BackgroundCorrectionTests
    {
        [Fact]
        public void J19_BackgroundCorrectionSetsTheInstrumentAndCorrectsLaterReadings()
        {
            using var app = new AppSession("C100L").Connected();
            app.Instrument.Command("850");
            app.Expect("textViewRdgValue TextView \"850.0°C\"");
            app.Do("menu menu_bk_correct");
            string screen = app.Expect("== ActivityBackgroundCorrection ==");
            Assert.Contains("txtInstantReadingVal TextView \"850.0\"", screen);
            Assert.Contains("txtBackgetmp EditText \"800.0\"", screen);
            Assert.Contains("txtEmissivity EditText \"1.00\"", screen);
            Assert.Contains("txtWindow EditText \"1.00\"", screen);
            Assert.Contains("chkBackgEnabled CheckBox \"Background correction on\" (unchecked)", screen);
            Assert.DoesNotContain("txtBackgNoExt", screen);
            // Taking a reading copies the current reading, 850, into the background field in place
            // of the 800.0 shown before.
            Assert.Contains("txtBackgetmp EditText \"850.0\"", app.Do("tap imageTakeReading"));
            app.Do("type txtEmissivity 0.5");
            app.Do("type txtWindow 5");
            app.Do("tap chkBackgEnabled");
            // With correction on, the instrument is sent 100 rather than the typed 0.5. Readings
            // then arrive uncorrected, and the app applies emissivity and window itself.
            Assert.Equal("EEW,100,0,1000", app.Instrument.Received.Last(r => r.StartsWith("EEW")));

            // C100 table (500 °C + 50 °C steps): E(900) = 217540, E(850) = 125780; window held to 1.2:
            // (217540 - 1.2 * 0.5 * 125780) / (0.5 * 1.2) = 236786 -> 900 + 50 * (236786 - 217540) / (360250 - 217540) = 906.7
            app.Instrument.Command("900");
            app.Expect("txtInstantReadingVal TextView \"906.7\"");
            app.Do("tap btnOK");
            screen = app.Expect("textViewRdgValue TextView \"906.7°C\"");
            Assert.Contains("tableWindow TextView \"1.200\"", screen);
            Assert.Contains("bkCorrectButton", screen);

            app.Do("tap bkCorrectButton");
            // The window comes back as the 1.2 it was held to, not the 5 that was typed.
            Assert.Contains("txtWindow EditText \"1.20\"", app.Expect("== ActivityBackgroundCorrection =="));
            app.Instrument.Command("emiss 0.9"); // set on the instrument's keypad meanwhile
            // Gives the app time to pick up the keypad change before correction is turned off.
            app.Do("wait 1");
            app.Do("tap chkBackgEnabled");
            // Turning correction off sends the emissivity the instrument was set to meanwhile
            // (0.9), not the 1.00 the app set while correcting.
            Assert.Equal("EEW,090,0,1000", app.Instrument.Received.Last(r => r.StartsWith("EEW")));
            app.Instrument.Command("900");
            app.Expect("txtInstantReadingVal TextView \"900.0\"");
            app.Do("tap btnOK");
            // With correction off, 900 reads as 900.0 and the main screen no longer offers the
            // correction button.
            Assert.DoesNotContain("bkCorrectButton", app.Expect("textViewRdgValue TextView \"900.0°C\""));

            // shown in °F, the instrument in °C: the background is shown and taken in °F and corrected in °C
            app.Do("menu menu_units_temp");
            app.Do("tap menu_unit_F");
            app.Do("tap OK");
            app.Do("menu menu_bk_correct");
            Assert.Contains("txtBackgetmp EditText \"1562.0\"", app.Expect("== ActivityBackgroundCorrection ==")); // 850 °C
            Assert.Contains("txtBackgetmp EditText \"1652.0\"", app.Do("tap imageTakeReading")); // 900 °C
            app.Do("tap chkBackgEnabled");
            // background 900 °C: E = 217540 * (1 - 1.2 * 0.5) / (0.5 * 1.2) = 145026.7 -> 850 + 50 * 19246.7 / 91760 = 860.49 °C
            app.Instrument.Command("900");
            // 860.49 °C shown in °F: 860.49 × 1.8 + 32 = 1580.9.
            app.Expect("txtInstantReadingVal TextView \"1580.9\"");
            app.Do("tap btnOK");
            screen = app.Expect("textViewRdgValue TextView \"1580.9°F\"");
            // The background is shown without decimals in the chosen unit: 900 °C = 900 × 1.8 + 32
            // = 1652 °F. Choosing the instrument's unit gives it back as 900.
            Assert.Contains("tableBackground TextView \"1652\"", screen);
            app.Do("menu menu_units_temp");
            app.Do("tap menu_unit_instrument");
            Assert.Contains("tableBackground TextView \"900\"", app.Do("tap OK"));
        }

        // Expected values worked out by hand from the tables in CorrectionFiles.cs (E(t) = table[(t - min) / 50]):
        // T = T(E) for E = (E(t) - w (1 - e) E(bg)) / (e w), T(E) interpolated between the two table entries around E.
        [Theory]
        // C100: E(900) = 217540, E(850) = 125780 -> E = 236786.7 -> 900 + 50 * 19246 / 142710 = 906.743
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C100, 900, 850, 0.5, 1.2, 906.743, TemperatureUnits.UnitTypes.C)]
        // C055 (950 °C + 50): E(1200) = 481110, E(1100) = 134670 -> E = 567720 -> 1200 + 50 * 86610 / 375440 = 1211.534
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C055, 1200, 1100, 0.8, 1.0, 1211.534, TemperatureUnits.UnitTypes.C)]
        // C160 (100 °C + 50): E(500) = 1970800, E(400) = 373450 -> E = 2148283.3 -> 500 + 50 * 177483 / 1929500 = 504.599
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C160, 500, 400, 0.9, 1.0, 504.599, TemperatureUnits.UnitTypes.C)]
        // C390 (300 °C + 50) in °F: 1112 °F = 600 °C, 932 °F = 500 °C; E(600) = 1960100, E(500) = 1129000
        // -> E = 2440111.1 -> 600 + 50 * 480011 / 512500 = 646.830 °C = 1196.295 °F
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C390, 1112, 932, 0.8, 0.9, 1196.295, TemperatureUnits.UnitTypes.F)]
        public void CorrectedReadingMatchesTheInstrumentTypesTable(CyclopsTemperatureCorrection.CyclopsTypes type,
            double reading, double background, double emissivity, double window, double expected, TemperatureUnits.UnitTypes unit)
        {
            // The unit applies to reading, background and result. The tables are in °C, so °F
            // values are converted before and after, as in the C390 row.
            var correction = new CyclopsTemperatureCorrection { DeviceType = type };
            // Both values are rounded to 3 decimals before comparing, matching the precision of
            // the hand-worked values.
            Assert.Equal(expected, correction.CorrectTempForBackground(reading, background, emissivity, window, unit), 3);
        }

        [Theory]
        // reading above the table (C100 ends at 3000 °C): its energy is the last entry -> 3000
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C100, 3100, 850, 1.0, 3000)]
        // reading below the table (C100 starts at 500 °C), even with emissivity 1: first entry -> 500
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C100, 200, 850, 1.0, 500)]
        // background hotter than the target: (3285 - 0.5 * 217540) / 0.5 < 0 -> table start 500
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C100, 600, 900, 0.5, 500)]
        // corrected energy past the table (C390 ends at 1500 °C): (17542000 - 0.5 * 212960) / 0.5 > 18789000 -> 1500
        [InlineData(CyclopsTemperatureCorrection.CyclopsTypes.C390, 1450, 300, 0.5, 1500)]
        public void CorrectionOutsideTheTableIsHeldToItsEnds(CyclopsTemperatureCorrection.CyclopsTypes type,
            double reading, double background, double emissivity, double expected)
        {
            var correction = new CyclopsTemperatureCorrection { DeviceType = type };
            // Compared exactly: a result held to a table end is that end's temperature itself,
            // with no interpolation to round.
            Assert.Equal(expected, correction.CorrectTempForBackground(reading, background, emissivity, 1.0, TemperatureUnits.UnitTypes.C));
        }
    }
}
