using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Xamarin.InAppBilling;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Declaring these configuration changes keeps Android from recreating the activity on rotation
    /// or keyboard changes, so OnCreate runs once per launch.
    /// </summary>
    [Activity(Label = "Cyclops Logger", ScreenOrientation = Android.Content.PM.ScreenOrientation.Sensor, ConfigurationChanges = Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class LicenseActivation : Activity
    {
        private const string ProductID = "CyclopsLogger";
        private const string DKActivationProductID = "SpotViewer";
        private const string DKActivationVersionID = "1.0.0";
        private const int HalfTrialPeriodDays = 15;
        private const bool UseDKCloudActivationSystem = true;
        private string keyPath;
        private bool _dialogMode;
        
        private struct UserInfo
        {
            public string FirstName;
            public string LastName;
            public string Email;
            public string Organisation;
        };

        private enum keyTextParts
        {
            FirstName,
            LastName,
            Organisation,
            Email,
            ServerCode
        }

        UserInfo user;
        private const char _keyTextSeperator = '|';
        /// <summary>
        /// Intent extra key that callers use to ask for the licence dialog.
        /// </summary>
        public const string ExtraBoolShowLicenseDialog = "extraShowDialog";
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // The activity shows no UI of its own; it hands a result straight back to whoever
            // started it.
            DoGooglePlayLicenseCheck();
        }

        private void DoGooglePlayLicenseCheck()
        {
            // The caller always receives Ok, and the result must be set before Finish so that it
            // is delivered.
            SetResult(Result.Ok);
            Finish();
        }

        private string _lastCode = "";
        private string _lastUserInfo = "";
    }
}
