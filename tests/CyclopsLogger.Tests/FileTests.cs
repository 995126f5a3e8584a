using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CyclopsLogger.Tests
{
    public class FileTests
    {
        /// <summary>Export menu item → file name dialog (returns its default name; types the name when given) → OK → result.</summary>
        static string Export(AppSession app, string item, string name, string result)
        {
            // Group 1 is the name box's view index and group 2 its default text.
            Match box = Regex.Match(app.Do("menu " + item), @"\[(\d+)\] EditText ""([^""]*)""");
            if (name != null) app.Do("type [" + box.Groups[1].Value + "] " + name);
            app.Do("tap OK");
            string screen = app.Expect(result);
            // The saving dialog must already be gone when the result shows.
            Assert.DoesNotContain("-- dialog: Saving --", screen);
            // Dismisses the result dialog.
            app.Do("tap OK");
            return box.Groups[2].Value;
        }

        static string[] Column(string screen, string id) =>
            Regex.Matches(screen, id + @" TextView ""([^""]*)""").Select(m => m.Groups[1].Value).ToArray();

        static void Read(AppSession app, params string[] temperatures)
        {
            foreach (string t in temperatures)
            {
                app.Instrument.Command(t);
                app.Expect("tableInstant TextView \"" + t + "\"");
            }
        }

        [Fact]
        public void J15_ExportCsvWritesTheShownColumnsInTheTableOrder()
        {
            using var app = new AppSession("C100L").Connected();
            Read(app, "850.2", "860.4");
            string name = Export(app, "menu_export_SD_csv", "run1", "Data saved to run1.csv");
            Assert.Matches(@"^Export\d{6}-\d{6}\.csv$", name);
            string[] lines = File.ReadAllLines(Path.Combine(app.DataFolder, "run1.csv"));
            Assert.Equal("Reading,Time / Date,Instant,Average,Minimum,Maximum,Unit,Emissivity,Window,Location,Background,Notes", lines[0]);
            // The default order is newest on top, so reading 2 is the first data row. Unset window
            // and background are written as "-".
            Assert.Matches(@"^2,""[^""]+ \d\d:\d\d:\d\d"",860.4,860.4,860.4,860.4,C,1.00,-,,-,""""$", lines[1]);
            Assert.Matches(@"^1,""[^""]+ \d\d:\d\d:\d\d"",850.2,850.2,850.2,850.2,C,1.00,-,,-,""""$", lines[2]);

            app.Do("menu menu_table_settings");
            // Each tap toggles a setting, leaving only Reading, Instant, Unit and Notes, with the
            // oldest reading on top.
            foreach (string box in new[] { "Time", "Avg", "Min", "Max", "Emiss", "Window", "GPS", "BkCor", "NewOnTop" }) app.Do("tap " + box);
            app.Do("tap OK");
            app.Do("menu menu_units_temp");
            app.Do("tap menu_unit_F");
            app.Do("tap OK");
            // A typed name that already ends in .csv gets no second extension.
            Export(app, "menu_export_SD_csv", "run2.csv", "Data saved to run2.csv");
            // 850.2 °C is 1562.36 °F, written as 1562.4; 860.4 °C is 1580.72 °F, written as
            // 1580.7.
            Assert.Equal(new[] { "Reading,Instant,Unit,Notes", "1,1562.4,F,\"\"", "2,1580.7,F,\"\"" },
                File.ReadAllLines(Path.Combine(app.DataFolder, "run2.csv")));
        }

        [Theory]
        [InlineData("menu_export_SD_csv")]
        [InlineData("menu_export_SD_xml")]
        public void J15_J16_ExportToANameThatCannotBeWrittenFails(string item)
        {
            using var app = new AppSession().ToMainScreen();
            // The name points into folders that do not exist, so the write fails for both formats.
            Export(app, item, "no/such/folder/x", "The file could not be written to storage.");
        }

        [Fact]
        public void J16_J17_ExportedXmlOpensAgainWithTheSameReadings()
        {
            using var app = new AppSession("C100L").Connected();
            Read(app, "850.2", "860.4", "870.1");
            string table = app.Do("screen");
            string name = Export(app, "menu_export_SD_xml", null, "Data saved to Export");
            Assert.Matches(@"^Export\d{6}-\d{6}\.xml$", name);
            var readings = XDocument.Load(Path.Combine(app.DataFolder, name)).Descendants("TemperatureReading").ToList();
            Assert.Equal(new[] { "850.2", "860.4", "870.1" }, readings.Select(r => r.Element("ReadingTemperature").Value));
            Assert.All(readings, r => Assert.Equal("C", r.Element("TemperatureUnit").Value));
            Assert.All(readings, r => Assert.Equal("C100L", r.Element("CyclopsType").Value));

            app.Do("menu EditMenu_ConnectFile");
            app.Expect("Opening a file disconnects the instrument");
            app.Do("tap Yes");
            app.Expect("item: " + name);
            app.Do("tap " + name);
            string opened = app.Expect("textViewStatus TextView \"File  -  " + name + "\"");
            foreach (string column in new[] { "tableInstant", "tableTime", "tableEmissivity" })
                Assert.Equal(Column(table, column), Column(opened, column));

            // Truncated XML that cannot be deserialized.
            File.WriteAllText(Path.Combine(app.DataFolder, "broken.xml"), "<TemperatureDataXml><readingInstant>");
            app.Do("menu EditMenu_ConnectFile");
            app.Expect("item: broken.xml");
            app.Do("tap broken.xml");
            string broken = app.Expect("The file could not be loaded.");
            // A failed load leaves no rows and "N/A" in the panel, yet the status still names the
            // file.
            Assert.DoesNotContain("tableNumber", broken);
            Assert.Contains("textViewRdgValue TextView \"N/A\"", broken);
            Assert.Contains("textViewStatus TextView \"File  -  broken.xml\"", broken);
        }

        [Fact]
        public void J8_J17_TimeAxisOfAFileSpanningThreeDaysIsLabelledInDays()
        {
            using var app = new AppSession(prepare: storage =>
            {
                // Noon today; readings 72 h, 24 h and 0 h earlier give a span of 72 h.
                var now = System.DateTime.Now.Date.AddHours(12);
                var data = new CyclopsLoggerAndroid.TemperatureDataXml { temperatureReadingsList = new System.Collections.ObjectModel.ObservableCollection<CyclopsLoggerAndroid.TemperatureReading>() };
                foreach (int hours in new[] { 72, 24, 0 })
                    data.temperatureReadingsList.Add(new CyclopsLoggerAndroid.TemperatureReading { ReadingTime = now.AddHours(-hours), ReadingTemperature = 900 - hours });
                Directory.CreateDirectory(Path.Combine(storage, "Cyclops Logger"));
                Assert.True(CyclopsLoggerAndroid.SDExport.ExportXML(Path.Combine(storage, "Cyclops Logger", "days.xml"), data));
            }).ToMainScreen();
            app.Do("menu EditMenu_ConnectFile");
            app.Do("tap days.xml");
            app.Expect("File  -  days.xml");
            app.Do("tap [14]"); // the graph tab
            app.Do("menu menu_graph_settings");
            app.Do("tap Time");
            app.Do("tap OK");
            app.Expect("| 1.80d |"); // grid lines 14.4 h apart over the 72 h
        }

        [Fact]
        public void J17_FileListLeavesOutRoutesAndABrokenFileGivesAnError()
        {
            using var app = new AppSession(prepare: storage =>
            {
                Directory.CreateDirectory(Path.Combine(storage, "Cyclops Logger"));
                // routes.xml is an .xml file in the same folder but must stay out of the file
                // list.
                File.WriteAllText(Path.Combine(storage, "Cyclops Logger", "routes.xml"), "<ArrayOfRoute />");
                File.WriteAllText(Path.Combine(storage, "Cyclops Logger", "broken.xml"), "<TemperatureDataXml><readingInstant>");
            }).ToMainScreen();
            app.Do("menu EditMenu_ConnectFile");
            string list = app.Expect("item: broken.xml");
            Assert.DoesNotContain("routes.xml", list);
            app.Do("tap broken.xml");
            app.Expect("The file could not be loaded.");
        }

        [Fact]
        public void J18_QuitSavesAndTheNextStartRestoresReadingsSettingsAndRoutes()
        {
            // route lists are opened before connecting: a route list drawn while the instrument's route ids are being read fails
            string saved = Path.Combine(Path.GetTempPath(), "cyclops-saved-" + System.Guid.NewGuid().ToString("N"));
            using (var first = new AppSession("C100L").ToMainScreen())
            {
                first.Do("menu menu_gps_locations");
                string dialog = first.Do("tap expList 0");
                first.Do("type [" + Regex.Match(dialog, @"\[(\d+)\] EditText").Groups[1].Value + "] Furnace A");
                first.Do("tap OK");
                first.Do("back");
                Assert.Contains("Furnace A", File.ReadAllText(Path.Combine(first.DataFolder, "routes.xml")));
                first.Do("menu menu_connect_cyclops");
                first.Connected();
                Read(first, "850.2", "860.4");
                first.Do("menu menu_units_temp");
                first.Do("tap menu_unit_F");
                first.Do("tap OK");
                first.Do("menu menu_table_settings");
                first.Do("tap Avg");
                first.Do("tap OK");
                first.Do("menu menu_timed_mode");
                first.Do("pick timedModeNumberPicker 12");
                first.Do("tap OK");
                first.Do("menu menu_menu_advanced");
                first.Do("menu menu_toggle_lightweight_view");
                first.Do("quit");
                // The data folder is moved out so the second session starts from what the first
                // one saved.
                Directory.Move(first.DataFolder, saved);
            }
            using var app = new AppSession("C100L", prepare: storage => Directory.Move(saved, Path.Combine(storage, "Cyclops Logger"))).ToMainScreen();
            Assert.Contains("lightView LinearLayout", app.Do("screen"));
            app.Do("menu menu_gps_locations");
            app.Expect("lblGroupItemTitle TextView \"Furnace A\"");
            app.Do("back");
            app.Do("menu menu_connect_cyclops");
            app.Connected();
            app.Do("menu menu_timed_mode");
            app.Expect("timedModeNumberPicker NumberPicker (value 12,");
            app.Do("back");
            app.Do("menu menu_menu_advanced");
            string main = app.Do("menu menu_toggle_lightweight_view");
            // Restored in °F, newest first: 860.4 °C is 1580.7 °F and 850.2 °C is 1562.4 °F.
            Assert.Equal(new[] { "1580.7", "1562.4" }, Column(main, "tableInstant"));
            Assert.Contains("textViewRdgValue TextView \"N/A\"", main); // drawn when leaving the light view, not left empty
            // Average was turned off before quitting and stays off.
            Assert.Empty(Column(main, "tableAverage"));
        }

        [Fact]
        public void J18_ABrokenRoutesFileGivesAnErrorAndIsRemoved()
        {
            string routes = null;
            using var app = new AppSession(prepare: storage =>
            {
                Directory.CreateDirectory(Path.Combine(storage, "Cyclops Logger"));
                File.WriteAllText(routes = Path.Combine(storage, "Cyclops Logger", "routes.xml"), "<ArrayOfRoute><Route>");
            });
            app.ToMainScreen().Expect("The saved routes could not be loaded");
            // The unreadable routes file is deleted, so the next start does not fail on it again.
            Assert.False(File.Exists(routes));
        }
    }
}
