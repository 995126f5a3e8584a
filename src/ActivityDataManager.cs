using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Threading;
using System.Threading.Tasks;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Orientation, keyboard and screen-size changes are delivered to OnConfigurationChanged
    /// instead of recreating the activity.
    /// </summary>
    [Activity(Label = "Cyclops Data Manager", ScreenOrientation = ScreenOrientation.Sensor, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class ActivityDataManager : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            RequestWindowFeature(WindowFeatures.ActionBar);
            ActionBar.SetDisplayUseLogoEnabled(false);
            ActionBar.SetDisplayShowHomeEnabled(true);
            ActionBar.Title = this.Resources.GetString(Resource.String.menu_data);
            ActionBar.SetDisplayShowTitleEnabled(true);
            ActionBar.SetBackgroundDrawable(this.Resources.GetDrawable(Resource.Drawable.ActionBarGradientWhite));
            SetupLayout();
        }

        /// <summary>
        /// SetContentView replaces every view, so SetupLayout must run again to attach the click
        /// handlers to the new buttons.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            SetupLayout();
        }

        /// <summary>
        /// Each download button opens ActivityDownloads with one of its mode constants; the erase
        /// button asks for confirmation first.
        /// </summary>
        private void SetupLayout()
        {
            // Configure layout
            SetContentView(Resource.Layout.layout_activity_data_manager);

            Button downloadAllButton = (Button)FindViewById(Resource.Id.ButtonDataDownloadAll);
            downloadAllButton.Click += (s, e) =>
            {
                Intent downloadProgressIntent = new Intent(this, typeof(ActivityDownloads));
                downloadProgressIntent.PutExtra(ActivityDownloads.ExtraIntDownloadMode, ActivityDownloads.DownloadModeAll);
                StartActivity(downloadProgressIntent);
            };

            Button downloadRouteButton = (Button)FindViewById(Resource.Id.ButtonDataDownloadRoutes);
            downloadRouteButton.Click += (s, e) =>
            {
                Intent downloadProgressIntent = new Intent(this, typeof(ActivityDownloads));
                downloadProgressIntent.PutExtra(ActivityDownloads.ExtraIntDownloadMode, ActivityDownloads.DownloadModeRoutes);
                StartActivity(downloadProgressIntent);
            };

            Button downloadDataButton = (Button)FindViewById(Resource.Id.ButtonDataDownloadData);
            downloadDataButton.Click += (s, e) =>
            {
                Intent downloadProgressIntent = new Intent(this, typeof(ActivityDownloads));
                downloadProgressIntent.PutExtra(ActivityDownloads.ExtraIntDownloadMode, ActivityDownloads.DownloadModeData);
                StartActivity(downloadProgressIntent);
            };

            Button eraseDataButton = (Button)FindViewById(Resource.Id.ButtonDataClearAll);
            eraseDataButton.Click += ClearAllButton_Click;
        }

        private void ClearAllButton_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
            builder1.SetIcon(Resource.Drawable.alert);
            builder1.SetTitle(Resource.String.title_data_clear_all);
            builder1.SetMessage(Resource.String.message_data_clear_all);
            // The positive button cancels and the negative one erases, so erasure is reached only
            // through the negative button.
            builder1.SetPositiveButton(Resource.String.dialog_data_cancel, (ss, ee) => { /* nothing */ });
            builder1.SetNegativeButton(Resource.String.dialog_data_erase, (ss, ee) => {
                EraseData();
            });
            builder1.Show();
        }

        /// <summary>
        /// Erases logger memory, then every stored route from 1 to MaxStoredRoutes inclusive,
        /// setting each route ID to ".NONE" after its erase.
        /// </summary>
        private void EraseData()
        {
            ProgressDialog progDialog = new ProgressDialog(this);
            progDialog.SetIcon(Resource.Drawable.alert);
            progDialog.SetTitle(Resource.String.title_data_clear_all);
            progDialog.SetMessage(this.Resources.GetString(Resource.String.label_data_downloading));
            progDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
            // Not cancelable, so the screen stays blocked until the background task dismisses it.
            progDialog.SetCancelable(false);
            progDialog.Show();

            // Device calls run off the UI thread; the dialog is dismissed through RunOnUiThread
            // because views may only be touched on the UI thread.
            Task t = new Task(() =>
            {
                StaticData.ActiveCyclops.EraseMemory();
                for(int i=1;i<=StaticData.ActiveCyclops.MaxStoredRoutes;i++)
                {
                    // A 100 ms pause comes before each route's erase, so nine routes add about 0.9
                    // s.
                    Thread.Sleep(100);
                    StaticData.ActiveCyclops.EraseRoute(i);
                    StaticData.ActiveCyclops.SetRouteID(i, ".NONE");
                }

                RunOnUiThread(() =>
                {
                    progDialog.Dismiss();
                });
            });
            t.Start();
        }
    }
}
