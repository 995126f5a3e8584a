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
            Assert.Contains("version3ds TextView \"Version 2.3.1\"", app.Do("screen"));
            string devices = app.Expect("== DeviceList ==");
            app.Do("back");
            string main = app.Expect("== MainActivity ==");
            Assert.Contains("textViewRdgValue TextView \"N/A\"", main);
            Assert.Contains("textViewModelId TextView \"No instrument\"", main);
            Assert.Contains("tabs TabWidget", main);
            Assert.DoesNotContain("triggerButton", main);
            Assert.DoesNotContain("tableInstant", main);
        }
    }
}
