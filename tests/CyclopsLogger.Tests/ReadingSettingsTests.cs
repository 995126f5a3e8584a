using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CyclopsLoggerAndroid;
using Xunit;

namespace CyclopsLogger.Tests
{
    /// <summary>J6–J14 and J30: the main screen's settings, reading details and timed mode.</summary>
    public class ReadingSettingsTests
    {
        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        /// <summary>
        /// Reads the point count from the graph's "drawn" line. It throws if the graph has not been
        /// drawn.
        /// </summary>
        static int GraphPoints(string screen) => int.Parse(Regex.Match(screen, @"GraphView drawn: .* (\d+) points\)").Groups[1].Value);

        static AppSession WithReadings(params string[] temps)
        {
            var app = new AppSession("C100L").Connected();
            foreach (string t in temps) app.Instrument.Command(t);
            // Waits until the table's newest row number equals the count, so every reading has
            // arrived.
            app.Expect("tableNumber TextView \"" + temps.Length + "\"");
            return app;
        }

        [Fact]
        public void J6_UnitsDialogShowsPanelAndStoredReadingsInTheChosenUnit()
        {
            using var app = WithReadings("850");
            Assert.Contains("menu_unit_instrument RadioButton \"Instrument units\" (checked)", app.Do("menu menu_units_temp"));
            app.Do("tap menu_unit_F");
            string f = app.Do("tap OK");
            // 850 °C × 9/5 + 32 = 1562 °F.
            Assert.Contains("textViewRdgValue TextView \"1562.0°F\"", f);
            Assert.Contains("tableInstant TextView \"1562.0\"", f);
            app.Do("menu menu_units_temp");
            app.Do("tap menu_unit_instrument");
            string c = app.Do("tap OK");
            Assert.Contains("textViewRdgValue TextView \"850.0°C\"", c);
            Assert.Contains("tableInstant TextView \"850.0\"", c);
        }

        [Fact]
        public void J7_TableSettingsShowOrHideColumnsAndOrderRows()
        {
            using var app = WithReadings("850", "860");
            app.Do("menu menu_table_settings");
            foreach (string tick in new[] { "Time", "Rdg", "Avg", "Max", "Min", "Notes", "Emiss", "Window", "GPS", "BkCor", "NewOnTop" })
                app.Do("tap " + tick);
            string none = app.Do("tap OK");
            Assert.Contains("readingsHeaderInstant", none);
            Assert.DoesNotContain("readingsHeaderAvg", none);
            Assert.DoesNotContain("tableTime", none);
            // NewOnTop was toggled off, so 850 comes before 860.
            Assert.True(none.IndexOf("tableInstant TextView \"850.0\"") < none.IndexOf("tableInstant TextView \"860.0\""));

            app.Do("menu menu_table_settings");
            app.Do("tap Avg");
            app.Do("tap NewOnTop");
            string avg = app.Do("tap OK");
            Assert.Contains("readingsHeaderAvg", avg);
            Assert.Equal(2, Count(avg, "tableAverage"));
            Assert.True(avg.IndexOf("tableInstant TextView \"860.0\"") < avg.IndexOf("tableInstant TextView \"850.0\""));
        }

        [Fact]
        public void J8_ChartSettingsChooseSeriesAndTimeAxis()
        {
            using var app = WithReadings("850", "860", "855");
            app.Do("wait 0.3");
            string all = app.Do("tap [14]"); // the graph tab's indicator
            Assert.Contains("852.0 | 1 | ", all);
            app.Do("menu menu_graph_settings");
            foreach (string tick in new[] { "Rdg", "Min", "Max", "Avg", "Time" }) app.Do("tap " + tick);
            app.Do("tap OK");
            string instant = app.Expect("s | "); // time axis labels in seconds
            Assert.True(GraphPoints(instant) > 0); // none ticked: the instant series
            // All four series ticked draw four times the points of the instant series alone.
            Assert.Equal(4 * GraphPoints(instant), GraphPoints(all));
        }

        [Fact]
        public void J9_LightweightViewFromTheAdvancedMenuAndBack()
        {
            using var app = WithReadings("850");
            app.Do("menu menu_units_temp");
            app.Do("tap menu_unit_F");
            app.Do("tap OK");
            app.Do("menu menu_menu_advanced");
            string light = app.Do("menu menu_toggle_lightweight_view");
            Assert.Contains("lightView LinearLayout", light);
            Assert.DoesNotContain("readingsLayout", light);
            app.Instrument.Command("870"); // °C at the instrument
            // 870 °C × 9/5 + 32 = 1598 °F.
            app.Expect("lightViewTemperatureLabel TextView \"1598.0°F\"");
            Assert.Contains("menu_toggle_lightweight_view \"Lightweight view\" (checked)", app.Do("menu menu_menu_advanced"));
            string back = app.Do("menu menu_toggle_lightweight_view");
            Assert.DoesNotContain("lightView", back);
            Assert.Contains("readingsLayout LinearLayout", back);
            Assert.Contains("textViewRdgValue TextView \"1598.0°F\"", back); // the reading taken in the light view
        }

        [Fact]
        public void J10_TriggerModeLogsAtReleaseOrContinuously()
        {
            using var app = new AppSession("C100L").Connected();
            app.Do("menu menu_toggle_trigger_mode");
            app.Do("tap radioButton2");
            app.Do("tap Yes");
            app.Instrument.Command("stream 800 810 820 830 840");
            string release = app.Expect("tableInstant TextView \"840.0\"");
            // Release mode logs one row for the whole stream, its average being (800 + 840) / 2 =
            // 820.
            Assert.Equal(1, Count(release, "tableNumber"));
            Assert.Contains("tableAverage TextView \"820.0\"", release);

            app.Do("menu menu_toggle_trigger_mode");
            app.Do("tap radioButton1");
            app.Do("tap Yes");
            app.Instrument.Command("stream 700 710 720 730 740");
            string continuous = app.Expect("tableInstant TextView \"730.0\"");
            // Five rows: the one from release mode plus 700, 710, 720 and 730.
            Assert.Equal(5, Count(continuous, "tableNumber"));
            Assert.DoesNotContain("tableInstant TextView \"740.0\"", continuous);
        }

        [Fact]
        public void J11_EmissivityPickerSetsTheInstrumentAndLaterReadingsCarryIt()
        {
            using var app = WithReadings("850");
            app.Do("menu menu_menu_advanced");
            // Picker value 90 shows 1.00, and picking 85 below sets 0.95.
            Assert.Contains("numberPicker NumberPicker (value 90, 0..110) \"1.00\"", app.Do("menu menu_toggle_emiss_selector"));
            app.Do("pick numberPicker 85");
            app.Do("tap OK");
            // Waits for an REW after the EEW, so the instrument has taken 0.95 before it is
            // checked.
            AppSession.Until(() => app.Instrument.Received.SkipWhile(r => r != "EEW,095,0,1000").Contains("REW"));
            Assert.Equal(0.95, app.Instrument.Emissivity);
            app.Instrument.Command("860");
            string screen = app.Expect("tableEmissivity TextView \"0.950\"");
            Assert.Contains("tableEmissivity TextView \"1.000\"", screen); // the reading before keeps its own
        }

        [Fact]
        public void J12_TimedModeCountsDownTriggersEachIntervalAndStopsBeforeATrigger()
        {
            using var app = new AppSession("C100L").ToMainScreen();
            Assert.Contains("Connect an instrument to use timed mode.", app.Do("menu menu_timed_mode"));
            app.Do("tap OK");
            app.Do("menu menu_connect_cyclops");
            app.Connected();

            // Default interval 5, range 1 to 60.
            Assert.Contains("timedModeNumberPicker NumberPicker (value 5, 1..60)", app.Do("menu menu_timed_mode"));
            app.Do("pick timedModeNumberPicker 2");
            app.Do("tap timedModeEnabledCheck");
            Assert.Contains("Timed mode  -  Connected", app.Do("tap OK"));
            app.Expect("timerModeTimer TextView");
            app.Expect("tableNumber TextView \"3\"");
            // Each timed trigger sends DTR,0, so three rows need at least three.
            Assert.True(app.Instrument.Received.Count(r => r == "DTR,0") >= 3);

            // During timed mode the trigger asks to stop instead of taking a reading.
            Assert.Contains("Timed mode is running. Stop timed mode?", app.Do("tap triggerButton"));
            string stopped = app.Do("tap Yes");
            Assert.DoesNotContain("timerModeTimer", stopped);
            Assert.Contains("Manual mode  -  Connected", stopped);
        }

        [Fact]
        public void J13_ReadingDetailsShowValuesKeepNotesAndDelete()
        {
            using var app = WithReadings("850.2", "860");
            string details = app.Do("tap readingGrid 1");
            Assert.Contains("textViewValueRdg TextView \"850.2°C\"", details);
            Assert.Contains("textViewValueEmi TextView \"1.00\"", details);
            Assert.Contains("textGpsLocation TextView \"Only in the pro version\"", details);
            Assert.Contains("buttons: [Delete] [OK]", details);
            app.Do("type editNotes hot spot");
            Assert.Contains("tableNotes TextView \"✓\"", app.Do("tap OK"));
            // The note is kept with the reading and shown when it is opened again.
            Assert.Contains("editNotes EditText \"hot spot\"", app.Do("tap readingGrid 1"));
            app.Do("back");

            app.Do("menu menu_table_settings");
            app.Do("tap NewOnTop");
            app.Do("tap OK");
            string first = app.Do("tap readingGrid 0"); // oldest first: the top row is reading 1
            Assert.Contains("textViewValueRdg TextView \"850.2°C\"", first);
            Assert.Contains("editNotes EditText \"hot spot\"", first);
            app.Do("back");
            // With oldest on top, row 1 is 860, the reading deleted here.
            app.Do("tap readingGrid 1");
            string left = app.Do("tap Delete");
            Assert.Equal(1, Count(left, "tableNumber"));
            Assert.DoesNotContain("tableInstant TextView \"860.0\"", left);
        }

        [Fact]
        public void J14_ClearReadingsEmptiesTablePanelAndGraph()
        {
            using var app = WithReadings("850", "860");
            Assert.Contains("Delete all readings?", app.Do("menu menu_clear_readings"));
            string cleared = app.Do("tap Yes");
            Assert.Contains("textViewRdgValue TextView \"N/A\"", cleared);
            Assert.DoesNotContain("tableNumber", cleared);
            app.Do("wait 0.3");
            Assert.Equal(0, GraphPoints(app.Do("tap [14]")));
        }

        [Fact]
        public void J30_ProGpsStatusFollowsTheMenuAndFixes()
        {
            // A static flag shared by every test, so it is reset in finally whatever the outcome.
            StaticData.PRO_MODE = true;
            try
            {
                using var app = new AppSession().ToMainScreen();
                Assert.Contains("txtGpsStatus TextView \"GPS disabled\"", app.Do("screen"));
                Assert.Contains("menu_toggle_gps_on", app.Do("menu menuItemManualMode"));
                Assert.Contains("txtGpsStatus TextView \"GPS invalid\"", app.Do("menu menu_toggle_gps_on"));
                Assert.Contains("txtGpsStatus TextView \"GPS invalid\"", app.Do("gps 51.5 -0.12 100")); // not accurate enough
                Assert.Contains("txtGpsStatus TextView \"Location: offsite\"", app.Do("gps 51.5 -0.12 5"));
                app.Expect("txtGpsStatus TextView \"GPS invalid\""); // no fix for 3 s
                Assert.Contains("txtGpsStatus TextView \"GPS disabled\"", app.Do("menu menu_toggle_gps_off"));
            }
            finally
            {
                StaticData.PRO_MODE = false;
            }
        }
    }
}
