using System.IO;
using Xunit;

namespace CyclopsLogger.Tests
{
    public class StartTests
    {
        [Fact]
        public void J1_StartShowsSplashThenMainScreenAndOpensTheDeviceList()
        {
            using var app = new AppSession();
            // The splash shows the app version before the device list opens.
            Assert.Contains("version3ds TextView \"Version 2.3.1\"", app.Do("screen"));
            string devices = app.Expect("== DeviceList ==");
            app.Do("back");
            string main = app.Expect("== MainActivity ==");
            Assert.Contains("textViewRdgValue TextView \"N/A\"", main);
            Assert.Contains("textViewModelId TextView \"No instrument\"", main);
            Assert.Contains("tabs TabWidget", main);
            // Without an instrument there is no trigger button and no instant table.
            Assert.DoesNotContain("triggerButton", main);
            Assert.DoesNotContain("tableInstant", main);
        }
    
        [Fact]
        public void J27_AboutShowsVersionsHelpAndTheHiddenExtraDialog()
        {
            using var app = new AppSession("C100L").Connected();
            string about = app.Do("menu menu_about");
            Assert.Contains("textViewVersion TextView \"v2.3.1\"", about);
            Assert.Contains("textViewCyclopsTypeValue TextView \"C100L\"", about);
            Assert.Contains("textViewCVersion TextView \"vV2.30\"", about);
            Assert.Contains("textViewCalDate TextView \"Calibrated:14/03/22\"", about);
            // Ten taps on tempClick open the hidden extra dialog.
            for (int i = 0; i < 10; i++) app.Do("tap tempClick");
            Assert.Contains("Written by Jane Doe", app.Do("tap up"));
            Assert.Contains("infoView drawn:  (0 lines, 1 points)", app.Expect("1 points"));
            app.Do("tap OK");
            app.Do("tap OK");
            app.Do("menu menu_about");
            string help = app.Do("tap Help");
            Assert.Contains("(file:///android_asset/WebHelp-en/Introduction.htm) \"Cyclops Logger - Introduction", help);
        }

        [Fact]
        public void J28_RotateLaysTheMainScreenOutAgainWithItsReadings()
        {
            using var app = new AppSession("C100L").Connected();
            // The simulated instrument sends a reading of 812.5 °C.
            app.Instrument.Command("812.5");
            app.Expect("tableInstant TextView \"812.5\"");
            string turned = app.Do("rotate");
            // After rotating, the reading is laid out again with its unit.
            Assert.Contains("textViewRdgValue TextView \"812.5°C\"", turned);
            Assert.Contains("tableInstant TextView \"812.5\"", turned);
        }

        [Fact]
        public void J29_NoBluetoothGivesAToastOnConnect()
        {
            // With no adapter, no device list opens, and every connect attempt gives the same
            // toast.
            using var app = new AppSession(adapter: "none");
            string main = app.Expect("No Bluetooth on this device");
            Assert.DoesNotContain("== DeviceList ==", main);
            Assert.Contains("No Bluetooth on this device", app.Do("tap playButton"));
        }

        [Fact]
        public void J29_BluetoothOffAsksTheSystemThenOpensTheDeviceList()
        {
            using var app = new AppSession(adapter: "off");
            app.Expect("Bluetooth turned on");
            app.Expect("== DeviceList ==");
            app.Expect("CYCLOPS 100L");
        }

        [Fact]
        public void J31_LowStorageWarnsAtStart()
        {
            // 5 MB free is below the 10 MB limit. The warning only shows once the device list is
            // closed.
            using var app = new AppSession(storageMb: "5");
            app.Expect("== DeviceList ==");
            app.Do("back");
            app.Expect("Less than 10 MB of storage is free");
        }
    }
}
