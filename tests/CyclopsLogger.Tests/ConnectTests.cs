using System.Linq;
using System.Threading;
using Xunit;

namespace CyclopsLogger.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void J2_ScanListsDevicesAndOnlyTheCyclopsConnects()
        {
            int port = AppSession.FreePort();
            // The device list has two entries: a headset at port 1, where nothing answers, and the
            // Cyclops at the free port.
            using var app = new AppSession("C100L", devices: "HEADSET|AA:BB:CC:00:00:02|127.0.0.1:1;CYCLOPS 100L|00:12:6F:00:00:01|127.0.0.1:" + port);
            // The session's own instrument is replaced by one listening on the port named in the
            // device list, so only the Cyclops entry can connect.
            app.Instrument.Dispose();
            app.Instrument = new CyclopsInstrument.Instrument(port, "C100L");
            app.Instrument.Start();
            string list = app.Expect("Devices Found:");
            Assert.Contains("(image bluetooth)", list);
            Assert.Contains("(image cyclopsconnected)", list);
            app.Do("menu action_bt_refresh");
            app.Expect("Devices Found:");
            Assert.Contains("== DeviceList ==", app.Do("tap deviceListView 0"));
            // Row 1 is the Cyclops. Row 0, the headset, leaves the device list on screen, as the
            // assertion above checks.
            app.Do("tap deviceListView 1");
            string main = app.Expect("Connected\"");
            app.Expect("textViewModelId TextView \"C100L\"");
            main = app.Expect("Cyclops connected");
            Assert.Contains("playButton ImageButton (image disconnect_btn_icon)", main);
        }

        [Fact]
        public void J2_NothingAnsweringAtTheAddressGivesTheConnectFailedDialog()
        {
            using var app = new AppSession();
            app.Expect("CYCLOPS 100L");
            app.Do("tap deviceListView 0");
            app.Expect("Connection to the instrument failed");
        }

        [Fact]
        public void J2_ConnectsWhileTheInstrumentSendsALineEvery20Ms()
        {
            using var app = new AppSession("C100L");
            app.Expect("CYCLOPS 100L");
            bool connected = false;
            // Capped at 1000 lines, about 20 s, so the thread still ends if connecting never
            // succeeds and the flag is never set.
            var keypad = new Thread(() => { for (int i = 0; i < 1000 && !connected; i++) { app.Instrument.Command("emiss 0.95"); Thread.Sleep(20); } });
            keypad.Start();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            app.Do("tap deviceListView 0");
            app.Expect("Connected\"");
            connected = true;
            Assert.True(watch.Elapsed.TotalSeconds < 8, "connected after " + watch.Elapsed); // while the lines come, before the 10 s handshake limit
            keypad.Join();
        }

        [Fact]
        public void J3_ReadingsReachPanelTableAndGraph()
        {
            using var app = new AppSession("C100L").Connected();
            app.Instrument.Command("850.2");
            string main = app.Expect("textViewRdgValue TextView \"850.2°C\"");
            Assert.Contains("tableInstant TextView \"850.2\"", main);
            app.Do("tap [14]");
            app.Expect("850.2 | "); // the graph's scale around a single reading
            app.Do("tap [12]");
            app.Instrument.Command("stream 800 810 820 830 840 850");
            main = app.Expect("textViewMaxValue TextView \"840.0°C\"");
            Assert.Contains("tableInstant TextView \"810.0\"", main);
            app.Do("tap [14]");
            Assert.Contains("points)", app.Do("screen"));
        }

        [Fact]
        public void J4_TapTriggerBelowVersion23GivesOneReading()
        {
            using var app = new AppSession("C100L", version: "2.00").Connected();
            app.Instrument.Command("temp 777");
            app.Do("tap triggerButton");
            app.Expect("tableInstant TextView \"777.0\"");
            // Below version 2.3 a tap sends a single-reading trigger.
            Assert.Contains("DTR,0", app.Instrument.Received);
        }

        [Fact]
        public void J4_PressAndHoldTriggerLogsUntilRelease()
        {
            using var app = new AppSession("C100L", version: "2.30").Connected();
            app.Instrument.Command("temp 640");
            app.Do("press triggerButton");
            app.Do("wait 2");
            app.Do("release triggerButton");
            app.Expect("tableInstant TextView \"640.0\"");
            AppSession.Until(() => app.Instrument.Received.Contains("DTO")); // sent once the trigger latch has settled
            app.Do("wait 1");
            int rows = app.Do("screen").Split('\n').Count(l => l.Contains("tableInstant"));
            Assert.True(rows >= 3, "continuous readings while held: " + rows);
            Assert.Contains("DTP", app.Instrument.Received);
            app.Do("wait 1");
            // The row count is unchanged a second after release, so logging stopped with the
            // trigger.
            Assert.Equal(rows, app.Do("screen").Split('\n').Count(l => l.Contains("tableInstant")));
        }

        [Fact]
        public void J5_PlayButtonDisconnectsAndADroppedLinkIsLost()
        {
            using var app = new AppSession("C100L").Connected();
            app.Do("tap playButton");
            string main = app.Expect("Not connected\"");
            Assert.DoesNotContain("triggerButton", main);
            app.Do("tap playButton");
            app.Expect("CYCLOPS 100L");
            app.Do("tap deviceListView 0");
            app.Expect("Connected\"");
            app.Instrument.Command("drop");
            // Gives the app time to notice that the link has gone.
            app.Do("wait 25");
            app.Expect("Cyclops connection lost");
            app.Expect("vibration");
            main = app.Expect("Not connected\""); // the status is posted to the UI thread after the service's notice
            Assert.DoesNotContain("triggerButton", main);
        }

        [Fact]
        public void PassiveModelIsFoundFromItsReadingsAndGetsNoCommands()
        {
            using var app = new AppSession("C100B");
            app.Expect("CYCLOPS 100L");
            app.Do("tap deviceListView 0");
            app.Expect("Connected\"");
            app.Instrument.Command("900");
            string main = app.Expect("textViewRdgValue TextView \"900.0°C\"");
            app.Expect("textViewModelId TextView \"C100");
            Assert.DoesNotContain("triggerButton", app.Do("screen"));
            // A passive model must get neither trigger (DT…) nor emissivity (EEW…) commands.
            Assert.DoesNotContain(app.Instrument.Received, r => r.StartsWith("DT") || r.StartsWith("EEW"));
        }
    }
}
