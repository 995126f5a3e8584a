using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyclopsInstrument;
using CyclopsLoggerAndroid;
using Xunit;

namespace CyclopsLogger.Tests
{
    /// <summary>
    /// Routes and locations (J20) and sending a route to the instrument (J21). Route ids are the creation date and
    /// time in the current culture, cut by the app to 18 characters: a 12-hour culture (en-US) makes them longer, so
    /// the slot marks would never match. These tests run in the invariant culture.
    /// </summary>
    public class RouteTests : IDisposable
    {
        /// <summary>
        /// Both cultures are kept so Dispose can put them back: the current one for this thread,
        /// the default one for threads the app starts later.
        /// </summary>
        readonly CultureInfo _culture = CultureInfo.CurrentCulture, _default = CultureInfo.DefaultThreadCurrentCulture;

        /// <summary>
        /// The default thread culture is set too, so ids made on the app's own threads are also in
        /// the invariant culture.
        /// </summary>
        public RouteTests() => CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        public void Dispose() { CultureInfo.CurrentCulture = _culture; CultureInfo.DefaultThreadCurrentCulture = _default; }

        /// <summary>Route list open with one new route named by its dialog (rows: route, add location, add route).</summary>
        static void AddRoute(AppSession app)
        {
            app.Do("menu menu_gps_locations");
            app.Expect("Add route");
            app.Do("tap expList 0");
            app.Expect("-- dialog: New route --");
            app.Do("tap OK");
        }

        /// <summary>Waits until the app has stopped talking to the instrument (reading its route ids when the list opens):
        /// a send while it is busy waits for the link at most 1 s and then fails with the upload error.</summary>
        static void Settled(AppSession app)
        {
            // n starts at -1, so this sleeps at least once. It returns only when no line arrives
            // during a whole 500 ms, and never returns if the instrument keeps receiving.
            for (int n = -1; n != app.Instrument.Received.Count; Thread.Sleep(500)) n = app.Instrument.Received.Count;
        }

        /// <summary>Waits until the screen is in the state (the upload's progress dialog gone, say).</summary>
        static void Until(AppSession app, Func<string, bool> state)
        {
            // 150 tries 100 ms apart give about 15 s before giving up.
            for (int i = 0; i < 150; i++, Thread.Sleep(100))
                if (state(app.Do("screen"))) return;
            // The message is the screen at the moment of failure.
            throw new TimeoutException(app.Do("screen"));
        }

        [Fact]
        public void J20_RoutesAndLocationsAreAddedEditedSwipedAwayAndSaved()
        {
            using var app = new AppSession().ToMainScreen();
            AddRoute(app);
            app.Do("tap btnEditRoute");
            app.Do("type [13] Furnace A");
            app.Do("tap Save");
            app.Do("tap expList 1");
            app.Do("type txtAddLocName Tap hole");
            // Out of range on purpose: 1.5 is held as 1.20 and the window's 0.5 as 0.800 (see
            // LocationTests).
            app.Do("type txtAddEmissivity 1.5");
            app.Do("type txtWindComp 0.5");
            app.Do("tap cbWindcomp");
            app.Do("type txtLocNotes hot");
            app.Do("type txtAlphaTag ab-c12345x");
            app.Do("tap Save");
            // With one location the rows are route, location, add location, add route, so row 2
            // adds a second location left at its default name.
            app.Do("tap expList 2");
            string list = app.Do("tap Save");
            Assert.Contains("lblGroupItemTitle TextView \"Furnace A\"", list);
            Assert.Contains("lblChildItemTag TextView \"AB C1234\"", list);
            Assert.Contains("lblChildItemTitle TextView \"New location\"", list);

            string edit = app.Do("tap [12]"); // the first location's edit button
            Assert.Contains("txtAddLocName EditText \"Tap hole\"", edit);
            Assert.Contains("txtAddEmissivity EditText \"1.20\"", edit);
            Assert.Contains("cbWindcomp CheckBox \"Window compensation\" (checked)", edit);
            Assert.Contains("txtWindComp EditText \"0.800\"", edit);
            Assert.Contains("txtAlphaTag EditText \"AB C1234\"", edit);
            app.Do("tap Save");

            app.Do("swipe expList 2"); // the second location
            app.Do("wait 1");
            app.Do("tap expList 3");   // add route: a second one, then swiped away
            app.Do("tap OK");
            app.Do("swipe expList 3");
            app.Do("wait 1");
            list = app.Do("screen");
            Assert.DoesNotContain("New location", list);
            Assert.DoesNotContain("New route", list);
            Assert.Contains("lblChildItemTitle TextView \"Tap hole\"", list);

            app.Do("back");
            app.Expect("== MainActivity ==");
            string xml = File.ReadAllText(Path.Combine(app.DataFolder, "routes.xml"));
            // Only the first route is left after the second was swiped away.
            Assert.Single(StaticData.RoutesList);
            // The file holds the clamped values in invariant form (1.2, 0.8), not what was typed.
            foreach (string s in new[] { "<Name>Furnace A</Name>", "<Name>Tap hole</Name>", "<Emissivity>1.2</Emissivity>",
                "<WindowCorrection>0.8</WindowCorrection>", "<WindowEnabled>true</WindowEnabled>", "<Notes>hot</Notes>", "<Tag>AB C1234</Tag>" })
                Assert.Contains(s, xml);
        }

        [Fact]
        public void J20_RoutesHeldByTheInstrumentAreMarkedWithTheirSlot()
        {
            // prepare writes the routes file before the app starts, so the list opens with Kiln
            // and Ladle.
            using var app = new AppSession("C100L", prepare: storage =>
            {
                Directory.CreateDirectory(Path.Combine(storage, "Cyclops Logger"));
                File.WriteAllText(Path.Combine(storage, "Cyclops Logger", "routes.xml"), "<ArrayOfRoute>"
                    + "<Route><Name>Kiln</Name><UIDString>KILN</UIDString></Route>"
                    + "<Route><Name>Ladle</Name><UIDString>LADLE</UIDString></Route></ArrayOfRoute>");
            });
            // an earlier session left route KILN in slot 3
            using (var link = new TcpClient("127.0.0.1", app.Instrument.Port))
            {
                // This sets slot 3 directly on the simulated instrument. Reading until an ERI line
                // comes back means the slot is set before the app connects.
                link.GetStream().Write(Encoding.ASCII.GetBytes("ERI,3,KILN\r\n"));
                var reader = new StreamReader(link.GetStream(), Encoding.ASCII);
                while (!reader.ReadLine().StartsWith("ERI")) { }
            }
            app.Connected();
            app.Do("menu menu_gps_locations");
            string list = app.Expect("(image number3)");
            // Kiln's id is in slot 3, so it gets that slot's mark. Ladle's id is in no slot, so it
            // gets the transparent image.
            Assert.Matches("\"Kiln\"\\s+\\[\\d+\\] imgIsInDevice ImageView \\(image number3\\)", list);
            Assert.Matches("\"Ladle\"\\s+\\[\\d+\\] imgIsInDevice ImageView \\(image transparent25px\\)", list);
        }

        [Theory]
        [InlineData("2.30", 9, ",TAPH,I1")]
        [InlineData("1.50", 4, "")]
        public void J21_SendingARouteStoresItInTheChosenSlot(string version, int slots, string erlName)
        {
            // The version sets the slot count and the ERL form: 2.30 gives 9 slots and an ERL with
            // a name part; 1.50 gives 4 slots and none.
            using var app = new AppSession("C100L", version).Connected();
            AddRoute(app);
            app.Do("tap expList 1");
            app.Do("type txtAddEmissivity 0.85");
            app.Do("type txtWindComp 1.1");
            app.Do("tap cbWindcomp");
            app.Do("type txtAlphaTag TAPH0001");
            app.Do("tap Save");
            // Opening the list reads the slots' ids. A send during that read waits only 1 s for
            // the link and then fails.
            Settled(app);
            string slotDialog = app.Do("tap btnSendRoute");
            Assert.Contains("-- dialog: Send route to instrument --", slotDialog);
            Assert.Contains("#rtt" + slots + " TextView \"Instrument route #" + slots + "\"", slotDialog);
            // No slot is offered past the instrument's count.
            Assert.DoesNotContain("#rt" + (slots + 1) + " ", slotDialog);
            app.Do("tap rt2");
            // The progress dialog must be gone as well as the new mark shown, or the sent lines
            // may not all be in yet.
            Until(app, s => s.Contains("(image number2)") && !s.Contains("Please wait"));

            string id = StaticData.RoutesList[0].UidString;
            // 18 characters only holds in the invariant culture set up by the constructor.
            Assert.Equal(18, id.Length);
            // Built from the location entered above: tag TAPH0001 gives 0001 here (and TAPH in the
            // 2.30 name part), emissivity 0.85 gives 085, window on gives 1, window 1.1 gives
            // 1100.
            string erl = "ERL,2,00,0001,085,1,1100" + erlName;
            // Lines before DRE,2 come from opening the list and are ignored.
            var sent = app.Instrument.Received.SkipWhile(l => l != "DRE,2").ToList();
            // With the reads taken out, the writes must come in exactly this order and nothing
            // else may be written.
            Assert.Equal(new[] { "DRE,2", "ERI,2," + id, erl }, sent.Where(l => !l.StartsWith("R"))); // R..: reads
            // After the location is written, slot 2 must be read back.
            Assert.Contains("RRI,2", sent.Skip(sent.IndexOf(erl)));
            Instrument.Route route = app.Instrument.GetRoute(2);
            Assert.Equal(id, route.Id);
            Instrument.Location location = Assert.Single(route.Locations);
            // The simulated instrument decodes the ERL line back into the values typed.
            Assert.Equal(("0001", 0.85, true, 1.1), (location.Tag, location.Emissivity, location.WindowOn, location.Window));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("C100B")]
        public void J21_SendingIsImpossibleWithoutAnInstrumentThatTakesCommands(string model)
        {
            using var app = new AppSession(model);
            // With no model there is no instrument at all. C100B connects but does not take
            // commands.
            if (model == null) app.ToMainScreen();
            else { app.Expect("CYCLOPS 100L"); app.Do("tap deviceListView 0"); app.Expect("Connected\""); }
            AddRoute(app);
            string screen = app.Do("tap btnSendRoute");
            Assert.Contains("-- dialog: Cannot send route --", screen);
            Assert.DoesNotContain("Instrument route #1", screen);
            // Instrument is null when there is no model, so an empty list stands in.
            Assert.DoesNotContain("DRE,1", app.Instrument?.Received ?? new string[0]);
        }

        [Fact]
        public void J21_AnInstrumentThatStopsAnsweringGivesTheUploadError()
        {
            using var app = new AppSession("C100L").Connected();
            AddRoute(app);
            using var mute = new ManualResetEventSlim();
            // Holding the instrument on DRE,1 for up to 20 s makes the app's wait for an answer
            // run out.
            app.Instrument.Log = line => { if (line == "< DRE,1") mute.Wait(20000); };
            Settled(app);
            app.Do("tap btnSendRoute");
            app.Do("tap rt1");
            string screen = app.Expect("-- dialog: Upload error --");
            // Released at once, so the instrument thread does not hold Dispose up for the rest of
            // the 20 s.
            mute.Set();
            Assert.DoesNotContain("Send route to instrument", screen);
            Assert.DoesNotContain("(image number1)", screen);
            Assert.Contains("DRE,1", app.Instrument.Received);
            // After the failed DRE, no id is written.
            Assert.DoesNotContain(app.Instrument.Received, l => l.StartsWith("ERI"));
        }
    }

    /// <summary>The rules a location's values are held to.</summary>
    public class LocationTests
    {
        /// <summary>
        /// Emissivity is held to 0.1–1.2, and the window is raised to 0.8 at least (1.5 is kept).
        /// The name is trimmed.
        /// </summary>
        [Theory]
        [InlineData(0.05, 0.1, 0.5, 0.8)]
        [InlineData(1.5, 1.2, 1.5, 1.2)]
        [InlineData(0.85, 0.85, 1.1, 1.1)]
        public void EmissivityAndWindowAreClampedToTheirRanges(double emissivity, double heldEmissivity, double window, double heldWindow)
        {
            var location = new CyclopsLoggerAndroid.Location { Name = "  Tap hole ", Emissivity = emissivity, WindowCompensation = window };
            Assert.Equal(heldEmissivity, location.Emissivity);
            Assert.Equal(heldWindow, location.WindowCompensation);
            Assert.Equal("Tap hole", location.Name);
        }

        /// <summary>
        /// Bad characters become spaces before the cut to 8: "ab-c12345x" becomes "AB C12345X", and
        /// its first 8 are "AB C1234".
        /// </summary>
        [Theory]
        [InlineData("ab-c12345x", "AB C1234")] // capitals, 8 characters at most, other than A-Z 0-9 becomes a space
        [InlineData("tap", "     TAP")]        // padded on the left to 8
        [InlineData("tür1", "    T R1")]        // not ASCII
        [InlineData(null, "ABCD0007")]        // none set: from the id
        public void TagIsEightCapitalsDigitsOrSpaces(string tag, string held)
        {
            // Id 7 is the source of the default tag "ABCD0007".
            var location = new CyclopsLoggerAndroid.Location { Id = 7 };
            if (tag != null) location.AlphaTag = tag;
            Assert.Equal(held, location.AlphaTag);
        }

        [Fact]
        public void PositionAndRadiusAreKeptInTheRoutesFile()
        {
            // RoutesList is static and shared, so it is put back whatever the outcome.
            var kept = StaticData.RoutesList;
            // A unique name per run, so runs never read each other's file.
            string path = Path.Combine(Path.GetTempPath(), "cyclops-routes-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var route = new Route();
                route.LocationList.Add(new CyclopsLoggerAndroid.Location("Ladle", 51.5, -0.12) { Radius = 45 });
                StaticData.RoutesList = new System.Collections.ObjectModel.ObservableCollection<Route> { route };
                // Saving and then loading replaces RoutesList, so the check reads what came back
                // from the file.
                Assert.True(SDExport.SaveRoutesToFile(path));
                Assert.True(SDExport.LoadRoutesFromFile(path));
                var location = Assert.Single(Assert.Single(StaticData.RoutesList).LocationList);
                Assert.Equal((51.5, -0.12, 45.0), (location.Latitude, location.Longitude, location.Radius));
            }
            finally
            {
                StaticData.RoutesList = kept;
                File.Delete(path);
            }
        }
    }
}
