using System;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Xamarin.InAppBilling;
using Android.Content;
using Android.Content.PM;


namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// This activity is the splash screen that is displayed at application start.
    /// </summary>
    [Activity(Label = "Splash Screen", ScreenOrientation = ScreenOrientation.Portrait, NoHistory = true)]
    public class SplashScreen : Activity
    {
        //How long the SplashScreen should be displayed at the minimum (ms)
        public static int MinSplashPeriod = 1500;

        /// <summary>
        /// Invoked when this activity is instanciated.
        /// </summary>
        /// <param name="bundle"></param>
        protected override void OnCreate (Bundle bundle)
        {
            base.OnCreate (bundle);
            // Window features must be requested before SetContentView, or Android throws.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.SplashScreen);

            System.Threading.Timer startTimer = new System.Threading.Timer(timerCallback);

            //Get application version
            PackageManager manager = PackageManager;
            // Flags 0 asks for the basic package details only, which is enough for the version
            // name.
            PackageInfo info = manager.GetPackageInfo(PackageName, 0);
            string appVersion = info.VersionName;
            if (appVersion == null)
            {
                // VersionName is null when the manifest sets no version name, so "n/a" is shown
                // instead.
                appVersion = "n/a";
            }

            TextView version3ds = FindViewById<TextView>(Resource.Id.version3ds);

            version3ds.Text = Resources.GetString(Resource.String.text_last_sync) + " " + appVersion;
        }

        /// <summary>
        /// Invoked when this activity is destroyed (even prior to invoking the MainActivity).
        /// </summary>
        protected override void OnDestroy ()
        {
            base.OnDestroy ();
        }

        /// <summary>
        /// Invoked when the startTimer ticks.
        /// </summary>
        /// <param name="o"></param>
        void timerCallback (object o)
        {
            //Kill the splash screen and instanciate MainActivity.
            Finish();

            Intent i = new Intent(this, typeof(MainActivity));
            StartActivity(i);
        }
    }
}
