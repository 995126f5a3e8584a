using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using CyclopsInstrument;
using CyclopsLoggerAndroid;
using Xunit;

namespace CyclopsLogger.Tests
{
    /// <summary>J22–J26: the data manager downloads and erases what the instrument holds.</summary>
    public class DataManagerTests
    {
        const string RouteId = "ROUTE-FURNACE-01";

        /// <summary>Connected, the connect-time exchange (RIF, route ids, first REW poll) over, the data manager open.</summary>
        static void OpenManager(AppSession app)
        {
            app.Connected();
            // Waiting for REW keeps the connect-time exchange from interleaving with the data
            // manager's commands.
            AppSession.Until(() => app.Instrument.Received.Contains("REW"));
            app.Do("menu menu_menu_advanced");
            app.Do("menu EditMenu_DataManager");
            app.Expect("== ActivityDataManager ==");
        }

        static double[] Temperatures(string path) =>
            TemperatureDataXml.LoadFromXml(path).temperatureReadingsList.Select(r => r.ReadingTemperature).ToArray();

        /// <summary>A route list kept by the app from before: route "Furnace" (id RouteId) with locations Ladle and Tundish.</summary>
        static void SaveRouteList(string storage)
        {
            var route = new Route { RouteName = "Furnace", UidString = RouteId };
            route.LocationList.Add(new Location { Name = "Ladle", AlphaTag = "LADL" });
            route.LocationList.Add(new Location { Name = "Tundish", AlphaTag = "TUND" });
            Directory.CreateDirectory(Path.Combine(storage, "Cyclops Logger"));
            using var writer = new StreamWriter(Path.Combine(storage, "Cyclops Logger", "routes.xml"));
            new XmlSerializer(typeof(ObservableCollection<Route>)).Serialize(writer, new ObservableCollection<Route> { route });
        }

        /// <summary>Routes entered into the instrument over its serial protocol (as the app's route send does), before the app connects.</summary>
        static void ProgramRoutes(Instrument instrument, params string[] lines)
        {
            using (var client = new TcpClient("127.0.0.1", instrument.Port))
            {
                // Each line is CRLF-terminated, the last one included, so the instrument takes
                // every line as a complete command.
                byte[] bytes = Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Waits up to 5 s for the instrument to log every line before the socket closes.
                for (int i = 0; i < 100 && instrument.Received.Count < lines.Length; i++) Thread.Sleep(50);
            }
            // Waits up to 5 s for this client to be gone, so the app connects to a free
            // instrument.
            for (int i = 0; i < 100 && instrument.Connected; i++) Thread.Sleep(50);
        }

        /// <summary>Routes 1..3 programmed with readings taken on them; a version 1 instrument has 4 routes.</summary>
        static AppSession WithRoutes(string version = "1.50")
        {
            var app = new AppSession("C100L", version, prepare: SaveRouteList);
            // Route 1 carries RouteId, so its tags can be named from the saved route list. Routes
            // 2 and 3 have no list entry, and route 4 is left unprogrammed.
            ProgramRoutes(app.Instrument, "ERI,1," + RouteId, "ERL,1,00,LADL,095,0,1000", "ERL,1,01,TUND,090,0,1000",
                "ERI,2,OTHER-ROUTE-0002", "ERL,2,00,PIPE,080,0,1000", "ERI,3,THIRD-ROUTE-0003", "ERL,3,00,VAT1,080,0,1000");
            // Route 1 gets its location 1 reading before location 0, which is why downloads list
            // Tundish before Ladle.
            app.Instrument.Command("route 1 1 1210");
            app.Instrument.Command("route 1 0 1180.5");
            app.Instrument.Command("route 2 0 650");
            app.Instrument.Command("route 3 0 400");
            return app;
        }

        [Fact]
        public void J22_DataManagerOpensWhenConnectedElseSaysNotConnected()
        {
            using var app = new AppSession("C100L");
            OpenManager(app);
            foreach (string button in new[] { "Download all", "Download routes", "Download data", "Erase all" })
                Assert.Contains("Button \"" + button + "\"", app.Do("screen"));
            app.Do("back");
            app.Expect("== MainActivity ==");
            app.Do("menu menu_menu_advanced");
            app.Do("tap playButton");
            app.Expect("-  Not connected\"");
            string screen = app.Do("menu EditMenu_DataManager");
            Assert.Contains("-- dialog: Not connected --", screen);
            Assert.Contains("to use the data manager", screen);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J23_DownloadDataSavesEveryReadingAndErasesWhenTicked(bool erase)
        {
            using var app = new AppSession("C100L");
            double[] temperatures = Enumerable.Range(0, 5).Select(i => 850.2 + i * 10.5).ToArray();
            // Invariant culture keeps the decimal point, e.g. "850.2", whatever the machine's
            // locale.
            foreach (double t in temperatures) app.Instrument.Command(t.ToString(System.Globalization.CultureInfo.InvariantCulture));
            OpenManager(app);
            app.Do("tap ButtonDataDownloadData");
            app.Expect("== ActivityDownloads ==");
            app.Do("type textDownloadAllFileName Memory");
            if (erase) app.Do("tap checkBoxDownloadAllEraseAfter");
            app.Do("tap ButtonDownloadAllStart");
            app.Expect("/5"); // the progress bar, up to the instrument's reading count
            app.Expect("Saved 5 of 5 readings");
            Assert.Equal(temperatures, Temperatures(Path.Combine(app.DataFolder, "Memory.xml")));
            // One RLS, then RLR,0001 to RLR,0005: readings are asked for from 1, four digits wide.
            Assert.Equal(new[] { "RLS" }.Concat(Enumerable.Range(1, 5).Select(i => "RLR," + i.ToString("0000"))),
                app.Instrument.Received.Where(l => l.StartsWith("RL")));
            Assert.Equal(erase ? 0 : 5, app.Instrument.Memory.Count);
        }

        [Fact]
        public void J23_EmptyMemorySavesAnEmptyFile()
        {
            using var app = new AppSession("C100L");
            OpenManager(app);
            app.Do("tap ButtonDataDownloadData");
            app.Do("type textDownloadAllFileName Empty");
            app.Do("tap ButtonDownloadAllStart");
            app.Expect("Saved 0 of 0 readings");
            Assert.Empty(Temperatures(Path.Combine(app.DataFolder, "Empty.xml")));
            Assert.DoesNotContain(app.Instrument.Received, l => l.StartsWith("RLR"));
        }

        [Fact]
        public void J23_LinkLostMidDownloadSavesWhatWasRead()
        {
            using var app = new AppSession("C100L");
            foreach (string t in new[] { "850.2", "900", "120.5", "700" }) app.Instrument.Command(t);
            // Drops the link as soon as the app asks for reading 3, so only readings 1 and 2 can
            // be saved.
            app.Instrument.Log = line => { if (line == "< RLR,0003") app.Instrument.Command("drop"); };
            OpenManager(app);
            app.Do("tap ButtonDataDownloadData");
            app.Do("type textDownloadAllFileName Partial");
            app.Do("tap ButtonDownloadAllStart");
            app.Do("wait 6");
            app.Expect("Saved 3 of 4 readings"); // the third one asked for, in vain after its retries
            Assert.Equal(new[] { 850.2, 900 }, Temperatures(Path.Combine(app.DataFolder, "Partial.xml")));
            // Erase was not ticked, so the instrument still holds all four readings.
            Assert.Equal(4, app.Instrument.Memory.Count);
        }

        [Fact]
        public void J24_DownloadRoutesSavesEachTickedRouteNamedAfterTheRouteList()
        {
            using var app = WithRoutes();
            OpenManager(app);
            app.Do("tap ButtonDataDownloadRoutes");
            string screen = app.Expect("== ActivityDownloads ==");
            Assert.Contains("#rto4", screen);
            Assert.DoesNotContain("#rto5", screen); // a version 1 instrument has 4 routes
            // The default name of route 2's file, kept to open that file afterwards.
            string route2 = Regex.Match(screen, "\"(Download-[0-9-]+-Route2)\"").Groups[1].Value;
            // Finds the index of route 1's name box and renames it, so route 1 is saved as
            // Furnace.xml.
            app.Do("type " + Regex.Match(screen, @"\[(\d+)\] textDownloadRouteName EditText ""[^""]*Route1""").Groups[1].Value + " Furnace");
            // Tapping row #rto3 unticks route 3; this is why RRT,3 must never be sent.
            app.Do("tap " + Regex.Match(screen, @"#rto3 RelativeLayout\s+\[(\d+)\]").Groups[1].Value);
            app.Do("tap ButtonDownloadAllStart");
            // Waits until route 1 is being read, so the rotation lands mid-download.
            AppSession.Until(() => app.Instrument.Received.Contains("RRT,1"));
            app.Do("rotate"); // mid-download: the routes ticked and the route reached are kept
            string summary = app.Expect("Route 4: 0 readings");
            Assert.Contains("Route 1: 2 readings\nRoute 2: 1 readings\nRoute 4:", summary);
            var furnace = TemperatureDataXml.LoadFromXml(Path.Combine(app.DataFolder, "Furnace.xml")).temperatureReadingsList;
            Assert.Equal(new[] { 1210, 1180.5 }, furnace.Select(r => r.ReadingTemperature));
            Assert.Equal(new[] { "Tundish", "Ladle" }, furnace.Select(r => r.LocationName));
            Assert.All(furnace, r => Assert.Equal("Furnace", r.RouteName));
            var other = TemperatureDataXml.LoadFromXml(Path.Combine(app.DataFolder, route2 + ".xml")).temperatureReadingsList;
            Assert.Equal("PIPE", Assert.Single(other).LocationName); // no route list entry: the instrument's tag
            Assert.Equal(2, Directory.GetFiles(app.DataFolder, "*.xml").Length - 1); // besides routes.xml
            Assert.DoesNotContain("RRT,3", app.Instrument.Received);
            // Without erase ticked, route 1 keeps its readings.
            Assert.Equal(2, app.Instrument.GetRoute(1).Readings.Count);
        }

        [Fact]
        public void J25_DownloadAllSavesRoutesThenDataInOneFileAndErases()
        {
            using var app = WithRoutes();
            foreach (string t in new[] { "850.2", "900" }) app.Instrument.Command(t);
            OpenManager(app);
            app.Do("tap ButtonDataDownloadAll");
            app.Expect("== ActivityDownloads ==");
            app.Do("type textDownloadAllFileName Everything");
            app.Do("tap checkBoxDownloadAllEraseAfter");
            app.Do("tap ButtonDownloadAllStart");
            string summary = app.Expect("Saved 2 of 2 readings");
            Assert.Contains("Route 1: 2 readings\nRoute 2: 1 readings\nRoute 3: 1 readings\nRoute 4: 0 readings", summary);
            var all = TemperatureDataXml.LoadFromXml(Path.Combine(app.DataFolder, "Everything.xml")).temperatureReadingsList;
            // Route readings come first, in route order, then the memory readings.
            Assert.Equal(new[] { 1210, 1180.5, 650, 400, 850.2, 900 }, all.Select(r => r.ReadingTemperature));
            Assert.Equal(new[] { "Tundish", "Ladle", "PIPE" }, all.Take(3).Select(r => r.LocationName));
            Assert.Empty(app.Instrument.Memory);
            for (int r = 1; r <= 4; r++)
            {
                Assert.Empty(app.Instrument.GetRoute(r).Readings);
                // An erased route's id reads ".NONE".
                Assert.Equal(".NONE", app.Instrument.GetRoute(r).Id);
            }
        }

        [Fact]
        public void J26_EraseAllAfterConfirmingErasesMemoryAndRoutes()
        {
            // A version 2.30 instrument has 9 routes, so route 6 exists here and the checks below
            // run to 9.
            using var app = WithRoutes("2.30");
            ProgramRoutes(app.Instrument, "ERI,6,SIXTH-ROUTE-0006", "ERL,6,00,VAT6,080,0,1000");
            app.Instrument.Command("850.2");
            OpenManager(app);
            app.Do("tap ButtonDataClearAll");
            app.Expect("Erase all readings and routes stored in the instrument?");
            app.Do("tap Cancel");
            app.Do("tap ButtonDataClearAll");
            app.Do("tap Erase");
            // Route 9 is the last one cleared, so its id marks the erase as done.
            AppSession.Until(() => app.Instrument.GetRoute(9).Id == ".NONE");
            // DME exactly once: cancelling the first confirmation sent nothing.
            Assert.Equal(1, app.Instrument.Received.Count(l => l == "DME"));
            Assert.Empty(app.Instrument.Memory);
            for (int r = 1; r <= 9; r++)
            {
                Assert.Empty(app.Instrument.GetRoute(r).Locations);
                Assert.Empty(app.Instrument.GetRoute(r).Readings);
                Assert.Equal(".NONE", app.Instrument.GetRoute(r).Id);
            }
        }
    }
}
