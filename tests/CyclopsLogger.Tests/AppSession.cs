using System;
using System.IO;
using System.Linq;
using Android.App;
using CyclopsInstrument;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyclopsLogger.Tests
{
    /// <summary>
    /// The app started the way a person starts it (its launcher activity on the host stand-in), with its
    /// storage in a temporary folder and, when asked for, the instrument stand-in on a free port in range.
    /// </summary>
    sealed class AppSession : IDisposable
    {
        /// <summary>
        /// A new folder for each session, so files one test leaves behind never reach the next.
        /// </summary>
        public readonly string Storage = Path.Combine(Path.GetTempPath(), "cyclops-test-" + Guid.NewGuid().ToString("N"));
        public Instrument Instrument;

        public AppSession(string model = null, string version = "2.30", string devices = null, string adapter = "on",
            string storageMb = null, Action<string> prepare = null)
        {
            Directory.CreateDirectory(Storage);
            // With no model, no instrument runs. The listed device then points at a port that was
            // free a moment ago, where nothing of this session listens.
            if (model != null)
            {
                Instrument = new Instrument(0, model, version);
                Instrument.Start();
            }
            int port = Instrument?.Port ?? FreePort();
            Environment.SetEnvironmentVariable("ANDROID_STORAGE", Storage);
            // A null value removes the variable, so a limit or adapter state set by an earlier
            // session does not carry over.
            Environment.SetEnvironmentVariable("ANDROID_STORAGE_MB", storageMb);
            Environment.SetEnvironmentVariable("BT_ADAPTER", adapter);
            Environment.SetEnvironmentVariable("BT_DEVICES", devices ?? "CYCLOPS 100L|00:12:6F:00:00:01|127.0.0.1:" + port);
            // Runs after the folder and variables exist and before the app starts, so whatever it
            // writes is in place at launch.
            prepare?.Invoke(Storage);
            AndroidHost.Start(typeof(CyclopsLoggerAndroid.MainActivity).Assembly);
        }

        /// <summary>The folder the app exports to and saves its settings in.</summary>
        public string DataFolder => Path.Combine(Storage, "Cyclops Logger");

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is released again before returning, so
            // it is likely, not certain, to stay free.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs a console command and returns the screen it prints.</summary>
        public string Do(string command) => AndroidHost.Command(command);

        /// <summary>Waits until the screen shows the text, and returns that screen.</summary>
        public string Expect(string text)
        {
            string screen = AndroidHost.Command("expect " + text);
            // The host's expect gives up after 15 s and appends "expect failed". The screen then
            // becomes the assert message.
            Assert.False(screen.Contains("expect failed"), screen);
            return screen;
        }

        /// <summary>From the start to the main screen, the device list that opens by itself closed.</summary>
        public AppSession ToMainScreen()
        {
            Expect("== DeviceList ==");
            Do("back");
            Expect("== MainActivity ==");
            return this;
        }

        /// <summary>Main screen connected to the instrument stand-in.</summary>
        public AppSession Connected()
        {
            Expect("== DeviceList ==");
            Expect("CYCLOPS 100L");
            Do("tap deviceListView 0");
            Expect("Connected\"");
            Expect("textViewModelId TextView \"" + Instrument.Model + "\"");
            // an L model is then asked for its route ids; the app's commands wait for that to end
            if (Instrument.AnswersCommands) Until(() => Instrument.Received.Contains("RRI," + Instrument.MaxRoutes));
            return this;
        }

        /// <summary>Waits up to 10 s for the condition.</summary>
        public static void Until(Func<bool> condition)
        {
            // Makes 100 tries 100 ms apart. The condition is checked once more for the assert, so
            // one that turns true during the last wait still passes.
            for (int i = 0; i < 100 && !condition(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The app is shut down first, since its OnDestroy may still talk to the instrument or
            // write to storage. A folder that cannot be deleted is left in the temp folder rather
            // than failing the test.
            AndroidHost.Shutdown();
            Instrument?.Dispose();
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
