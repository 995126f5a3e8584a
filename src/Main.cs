/*
 * Main screen of a temperature logger. It shows live or file-loaded readings from the device held
 * in StaticData.ActiveCyclops as summary values, a table and a graph. OnCreate shows a splash
 * activity and binds a service, then a timer runs LaunchCallback, which builds the UI on the UI
 * thread, restores saved settings and readings, hooks the device events and starts the licence and
 * update check activities. Device events enter through HandleNewData and
 * HandleOnConnectionStateChange, update StaticData.ReadingsProcessor and StaticData.ReadingsList,
 * and call RedrawUI, which marshals itself to the UI thread. Child activities return through
 * OnActivityResult by intentCode, and SaveData writes state back on stop and destroy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Android.Bluetooth;

using CyclopsLoggerAndroid.net.cloudapp.bralerix;
using CyclopsLoggerAndroid.Resources;




namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// The ConfigChanges flags cover orientation and screen size, so rotating does not recreate the
    /// activity; OnConfigurationChanged reloads the layout itself. SingleTask launch mode keeps a
    /// single instance of this activity in its task.
    /// </summary>
    [Activity(Label = "Cyclops Logger", MainLauncher = true,Icon = "@drawable/TemperatureIcon1",ScreenOrientation=ScreenOrientation.Sensor, ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize, AlwaysRetainTaskState = true, LaunchMode = LaunchMode.SingleTask,HardwareAccelerated=true)]
    
    public class MainActivity : Activity
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult and matched again in OnActivityResult.
        /// Each value must stay distinct, and a new child activity needs both a member here and a
        /// case there, or its result is silently ignored.
        /// </summary>
        private enum intentCode
        {
            BTEnableRequest = 0,
            BTConnectRequest = 1,
            EditPointRequest = 2,
            SplashScreen = 3,
            RouteList = 4,
            BackgroundCorrection = 5,
            DataManager = 6,
            ActivationCheck = 7,
            WebUpdate = 8,
            AskFilePermissions = 9,
        }
        private int pausecount = 0;
        private int restartcount = 0;


        /// <summary>
        /// Counts presses of the Cancel button in the clear-readings dialog. On exactly the sixth
        /// press the web updater opens. The delete button and every activity result reset it to 0.
        /// </summary>
        private int _updateClick = 0;
        private BluetoothAdapter _btAdapter = null;
        /// <summary>
        /// Built in LaunchCallback. HandleOnConnectionStateChange shows it while the device reports
        /// Connecting and cancels it on any other state.
        /// </summary>
        private ProgressDialog _progressDialogConnecting = null;
        /// <summary>
        /// Created once and reused when the layout is rebuilt on rotation, so it keeps its column
        /// settings and keeps showing StaticData.ReadingsList.
        /// </summary>
        private ReadingsGridAdapter _gridAdapter = null;
        /// <summary>
        /// Built on first need and then reused, so repeated low-space checks on each OnStart do not
        /// stack several dialogs.
        /// </summary>
        private AlertDialog _lowDiskDialog = null;
        private ImageButton _playButton = null;
        private ImageButton _triggerButton = null;
        private ImageButton _triggerPressedButton = null;
        /// <summary>
        /// Horizontal offset in pixels, 150dp at the screen density, where the pressed-trigger
        /// slider rests off its on-screen spot. The touch handlers animate TranslationX between 0
        /// (shown) and this value (hidden).
        /// </summary>
        private int _triggerPressedButtonHiddenOffset = 0;
        /// <summary>
        /// Connection state recorded at the end of the previous HandleOnConnectionStateChange call.
        /// A change from Connecting straight to Disconnected or Lost counts as a failed connect and
        /// brings up the failure dialog.
        /// </summary>
        private CyclopsDevice.ConnectionStates _cyclopsConnectState = CyclopsDevice.ConnectionStates.Disconnected;
        /// <summary>
        /// When true, the display unit follows the instrument: HandleNewData switches
        /// StaticData.DisplayTUnit whenever the device unit differs. Choosing a fixed unit in the
        /// menu or unit dialog clears it.
        /// </summary>
        private bool _useInstrumentUnits = true;
        /// <summary>
        /// Name of the XML file loaded in file mode, without its folder. It appears in the status
        /// line and serves as the default export file name.
        /// </summary>
        private string _offlineFile = "";
        private GraphView _graph = null;
        private ProgressDialog _triggerDialog = null;
        private string _tabTagGraph = "graphTab";
        private string _tabTagGrid = "gridTab";

        /// <summary>
        /// One-shot timer. StartTimedMode arms it for 1000 ms and its callback re-arms it every 500
        /// ms while timed mode is on. When timed mode is off the callback does not re-arm it, so
        /// the loop ends.
        /// </summary>
        private Timer _timedModeUpdateTextTimer = null;
        /// <summary>
        /// Bit flags for the table columns, plus the NewestFirst row order and Route. They also
        /// pick the columns for CSV export and are persisted by SaveData.
        /// </summary>
        private SavedSettings.DisplayedColumnsFlags _displayedColumns;
        private bool _screenPortrait = true;
        /// <summary>
        /// Set once a Connected state is seen. If the link later drops while it is set,
        /// HandleOnConnectionStateChange stops timed mode and clears it, so a disconnect with no
        /// earlier connection does not touch timed mode.
        /// </summary>
        private bool _connectionActive = false;

        private bool _noBluetooth = false;
        /// <summary>
        /// True while readings come from a loaded XML file instead of the live device.
        /// HandleOnConnectionStateChange then disconnects the device and shows the file name in the
        /// status line.
        /// </summary>
        private bool _fileMode = false;
        /// <summary>
        /// True from OnCreate until the first accepted activation result. While set, OnResume skips
        /// its update and licence checks and OnStop does not save, and the activation result opens
        /// the device list automatically.
        /// </summary>
        private bool _onBoot = false;
        private bool _updateAvailable = false;
        /// <summary>
        /// Makes the next RedrawUI reapply header visibility and adapter columns from
        /// _displayedColumns, then clear the flag, so the headers are rebuilt only after a change
        /// or a new layout.
        /// </summary>
        private bool _columnSettingsChanged = false;
        /// <summary>
        /// _lightweightView is the user's choice of the compact single-value view.
        /// _lightweightViewAvailable records whether the current layout contains the lightView
        /// container at all, which ModifiyViewToLight checks each time.
        /// </summary>
        private bool _lightweightView = false;
        private bool _lightweightViewAvailable = false;

        //last reading info
        private double _lastReading = 0;
        /// <summary>
        /// These, with _lastReading, are stored by HandleNewData from the raw device event. The
        /// lightweight view in RedrawUI reads them instead of the processor's statistics.
        /// </summary>
        private CyclopsDevice.MeasurementTypes _lastMeasurementType;
        private CyclopsDevice.DataModes _lastDataMode;


        // gps stuff
        private Android.Locations.LocationManager _locationManager = null;
        /// <summary>
        /// Receives GPS fixes once RunGps(true) registers it with the system location manager.
        /// </summary>
        private LocationListner _locationListner = null;
        /// <summary>
        /// One-shot timer that OnLocationChanged restarts on every fix. If no fix arrives for
        /// StaticData.GPS_VALID_FOR_MS it fires, and gpsInvalidateCallback clears
        /// StaticData.GPSValid.
        /// </summary>
        private Timer _gpsInvalidTimer = null;
        private TextView _txtViewGps = null;

        /// <summary>
        /// Passes Android location callbacks into StaticData and the owning activity. Only
        /// OnLocationChanged does work; the provider and status callbacks return at once. It
        /// derives from Java.Lang.Object so it can be handed to the Java location API.
        /// </summary>
        private class LocationListner : Java.Lang.Object, ILocationListener
        {
            MainActivity ma = null;
            public LocationListner(MainActivity Parent)
            {
                this.ma = Parent;
            }

            /// <summary>
            /// Every fix is stored, whatever its accuracy. Validity is a strict comparison, so a
            /// fix whose accuracy radius equals GPS_MAX_ACCURACY counts as invalid. Only valid
            /// fixes move the position kept by the app's LocationManager, which drives the
            /// at-location text.
            /// </summary>
            public void OnLocationChanged(Android.Locations.Location location)
            {
                StaticData.LastGPSLocation = location;
                if (location.Accuracy < StaticData.GPS_MAX_ACCURACY)
                {
                    StaticData.GPSValid = true;
                }
                else
                {
                    StaticData.GPSValid = false;
                }
                if (StaticData.GPSValid)
                {
                    CyclopsLoggerAndroid.Resources.LocationManager.SetLocationUsingGPS(location.Latitude, location.Longitude);
                }
                // The invalid timer restarts on every fix, including inaccurate ones, so validity
                // lapses GPS_VALID_FOR_MS after the last fix of any kind. The timer is created in
                // LaunchCallback before RunGps can register this listener, so it exists by the
                // time fixes arrive.
                ma._gpsInvalidTimer.Change(StaticData.GPS_VALID_FOR_MS, Timeout.Infinite);
                ma.UpdateLocationStatusText();
            }
            public void OnProviderDisabled(string provider)
            {
                return;
            }

            public void OnProviderEnabled(string provider)
            {
                return;
            }

            public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
            {
                return;
            }
        }

        /// <summary>
        /// Whether the graph tab was selected last. SetupViews uses it to reselect the same tab
        /// after the layout is rebuilt on rotation.
        /// </summary>
        private bool _graphMode = false;

        /// <summary>
        /// Bound in OnCreate and unbound in OnDestroy.
        /// </summary>
        private CyclopsServiceConnection _serviceConnection;



        /// <summary>
        /// Keeps startup short: it records the files folder, puts the splash activity on top, arms
        /// a one-shot timer for LaunchCallback after SplashScreen.MinSplashPeriod, and starts and
        /// binds the service. All layout and settings work happens later in LaunchCallback.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            _onBoot = true;
            base.OnCreate(bundle);

            StaticData.ApplicationDir = this.FilesDir.AbsolutePath;
            //move the splash screen on top
            Intent splashScreenIntent = new Intent(this, typeof(SplashScreen));
            // Started for a result so that LaunchCallback can close it with FinishActivity and the
            // same SplashScreen request code.
            StartActivityForResult(splashScreenIntent, (int)intentCode.SplashScreen);

            // Android requires window features to be requested before any content view is set.
            // SetContentView first runs in LaunchCallback, so this order holds.
            RequestWindowFeature(WindowFeatures.ActionBar);


            // The timer callback runs on a thread-pool thread, which is why LaunchCallback wraps
            // all its view work in RunOnUiThread.
            Timer onLaunchTimmer = new Timer(LaunchCallback);
            onLaunchTimmer.Change(SplashScreen.MinSplashPeriod, Timeout.Infinite);

            //Service Setup
            Intent service_intent = new Intent(this, typeof(CyclopsService));
            _serviceConnection = new CyclopsServiceConnection();
            // The service is both started and bound. Bind.AutoCreate creates it if binding comes
            // first, and starting it keeps it running independently of this binding.
            StartService(service_intent);
            BindService(service_intent, _serviceConnection, Bind.AutoCreate);

        }


        /// <summary>
        /// Runs on every OnStart after the first. If routes.xml exists but
        /// SDExport.LoadRoutesFromFile reports failure, the file is deleted so the next start does
        /// not hit the same file again, and an error dialog follows. With no file, an empty route
        /// list is installed.
        /// </summary>
        private void LoadRouteData()
        {
            string path = SDExport.GetSDPath("routes.xml");

            if (File.Exists(path))
            {
                bool result = SDExport.LoadRoutesFromFile(path);
                if (!result)
                {
                    try
                    {
                        // Delete failures are swallowed, so the error dialog still shows even if
                        // the file cannot be removed.
                        File.Delete(path);
                    }
                    catch { }
                    RunOnUiThread(() =>
                    {
                        AlertDialog.Builder ab = new AlertDialog.Builder(this);
                        ab.SetIcon(Resource.Drawable.TemperatureIcon1);
                        ab.SetTitle(Resource.String.titleError);
                        ab.SetMessage(Resource.String.errRouteLoadFail);
                        ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                        ab.Show();
                    }
                    );
                }

            }
            else
            {
                StaticData.RoutesList = new ObservableCollection<Route>();
            }
        }


        /// <summary>
        /// Reads the settings file into StaticData and this activity's fields. In demo mode the
        /// loaded object is replaced by defaults, so nothing persisted takes effect.
        /// LastTrialDialog is reset on every load, and update messages are forced off when
        /// self-update is disabled. Saved readings are appended to ReadingsList, which
        /// LaunchCallback has just created empty. A saved ReadingsProcessor replaces the current
        /// one and is repointed after the list is filled. The settings object is returned so the
        /// caller can apply GpsOn and TimedModeInterval.
        /// </summary>
        private SavedSettings LoadSavedData()
        {
            SavedSettings SavedSettings = SavedSettings.LoadFromFile(SDExport.GetSDPath("cyclopslogger.settings"));
            if (StaticData.DEMO_MODE)
            {
                SavedSettings = new SavedSettings();
            }
            StaticData.CurrentActivation = SavedSettings.SavedActivation;
            // Settings saved without an activation record give a fresh ActivationData, so later
            // code can read CurrentActivation without null checks.
            if (StaticData.CurrentActivation == null)
            {
                StaticData.CurrentActivation = new ActivationData();
            }

            StaticData.CurrentActivation.LastTrialDialog = DateTime.MinValue;
            StaticData.DisplayTUnit = SavedSettings.DisplayUnit;
            StaticData.DisableUpdateMessage = SavedSettings.DisableUpdateMessages;

            if (!StaticData.SelfUpdate)
            {
                StaticData.DisableUpdateMessage = true;
            }

            // load readings to static readings list
            if (SavedSettings.SavedReadings != null)
            {
                int count = SavedSettings.SavedReadings.Count;
                for (int i = 0; i < count; i++)
                {
                    StaticData.ReadingsList.Add(SavedSettings.SavedReadings[i]);
                }
            }

            if (SavedSettings.ReadingData != null)
            {
                StaticData.ReadingsProcessor = SavedSettings.ReadingData;
                // Called after the readings were added above. OpenFile calls it the same way,
                // after refilling the list.
                StaticData.ReadingsProcessor.RepointDataList();
            }

            _useInstrumentUnits = SavedSettings.UseInstrumentUnits;
            _fileMode = SavedSettings.OfflineMode;
            _offlineFile = SavedSettings.OfflineFileName;
            _displayedColumns = SavedSettings.displayedColumns;
            _lightweightView = SavedSettings.LightweightViewMode;
            return SavedSettings;
        }

        /// <summary>
        /// Opens the system settings page that grants this package access to all files. The answer
        /// comes back as AskFilePermissions in OnActivityResult: refusal closes the app, a grant
        /// runs LaunchCallback again.
        /// </summary>
        private void RequestFilePermissions()
        {
            Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + PackageName);

            Intent intent = new Intent(Android.Provider.Settings.ActionManageAppAllFilesAccessPermission, uri);
            StartActivityForResult(intent, (int)intentCode.AskFilePermissions);
        }

        /// <summary>
        /// Handles only request code 13. A grant reruns LaunchCallback from a background task,
        /// which is fine because LaunchCallback marshals its own work to the UI thread. A refusal
        /// shows the storage error dialog.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == 13) // file permission request Id
            {
                if (grantResults[0] == Permission.Granted)
                {
                    Task.Run(() => LaunchCallback(null));
                }
                else
                {
                    ShowFileErrorDialog();
                }
            }
        }


        /// <summary>
        /// Builds the working screen. It can run more than once: first from the splash timer, then
        /// again after a storage permission grant. Each run therefore starts by creating an empty
        /// processor in Celsius and an empty readings list before loading saved data. Without
        /// all-files access it returns after requesting it, and the rest waits for the rerun.
        /// </summary>
        private void LaunchCallback(object o)
        {
            var objTest1 = new CyclopsLoggerAndroid.net.cloudapp.bralerix.LicenseService();
            var objTest2 = new CyclopsLoggerAndroid.net.cloudapp.bralerix.ActivationKeyType();
            RunOnUiThread(() =>
            {
                // The layout must be set before SetupViews looks up its views.
                SetContentView(Resource.Layout.Launch);

                _screenPortrait = true;
                // Records the starting orientation. OnConfigurationChanged compares against it to
                // decide whether the layout must be reloaded.
                if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape) _screenPortrait = false;

                StaticData.ReadingsProcessor = new TemperatureData();
                StaticData.ReadingsProcessor.SetTemperatureUnits(TemperatureUnits.UnitTypes.C);

                StaticData.ApplicationContext = ApplicationContext;
                StaticData.ReadingsList = new ObservableCollection<TemperatureReading>();

                if (!Android.OS.Environment.IsExternalStorageManager)
                {
                    RequestFilePermissions();
                    return;
                }
                // A failed media scan only shows an error dialog. Startup continues.
                if (!SDExport.MediaScanSDFolder())
                {
                    AlertDialog.Builder ab = new AlertDialog.Builder(this);
                    ab.SetMessage(Resource.String.msgExportFail);
                    ab.SetTitle(Resource.String.titleError);
                    ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                    ab.Show(); 
                }

                // load saved data
                SavedSettings savedSettings = LoadSavedData();

                // Applies the unit restored by LoadSavedData to the processor, which was created
                // in Celsius above.
                StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);

                //gps setup
                _locationManager = (Android.Locations.LocationManager)GetSystemService(Context.LocationService);
                _locationListner = new LocationListner(this);
                // Coordinates are later formatted with this culture so they always use a dot as
                // the decimal separator, whatever the device locale.
                StaticData.EnglishNumberCulture = new System.Globalization.CultureInfo("en");

                //timmer to set gps flag to invalid after interval
                _gpsInvalidTimer = new Timer(gpsInvalidateCallback);
                // GPSActive is cleared first because RunGps returns early when asked for the state
                // it already holds. This lets RunGps(true) start updates, and RunGps(false)
                // becomes a no-op. GPS can only be on in PRO_MODE, where it follows the saved
                // GpsOn choice.
                StaticData.GPSActive = false;
                if (StaticData.PRO_MODE)
                {
                        RunGps(savedSettings.GpsOn);
                }
                else
                {
                        RunGps(false);
                }

                _progressDialogConnecting = new ProgressDialog(this);
                _progressDialogConnecting.SetTitle(Resource.String.titleError);
                _progressDialogConnecting.SetMessage(Resources.GetString(Resource.String.titleConnecting) + "\n" + Resources.GetString(Resource.String.info1));
                _progressDialogConnecting.SetProgressStyle(ProgressDialogStyle.Spinner);

                // DefaultAdapter is null on hardware without Bluetooth. The app then keeps running
                // with device features disabled, and the connect actions show a toast instead.
                _btAdapter = BluetoothAdapter.DefaultAdapter;
                if (_btAdapter == null)
                {
                    Toast.MakeText(this, Resources.GetString(Resource.String.toastNoBluetooth), ToastLength.Long).Show();
                    _noBluetooth = true;
                }

                if (_noBluetooth == false)
                {
                    // Device events are hooked only when Bluetooth exists. OnDestroy unhooks them
                    // unconditionally, which is harmless because removing a handler that was never
                    // added does nothing in C#.
                    StaticData.ActiveCyclops.NewTriggerReading += HandleNewData;
                    StaticData.ActiveCyclops.ConnectionChanged += HandleOnConnectionStateChange;
                    StaticData.ActiveCyclops.TimedModeInterval = savedSettings.TimedModeInterval;
                    StaticData.ActiveCyclops.TimedModeFailed += _device_TimedModeFailed;
                    StaticData.ActiveCyclops.TypeChanged += _device_TypeChanged;
                }

                // setup custom action bar
                   ActionBar.SetCustomView(Resource.Layout.ActionBarLayout);
                   ActionBar.SetDisplayShowCustomEnabled(true);
                   ActionBar.SetDisplayUseLogoEnabled(false);
                   ActionBar.SetDisplayShowHomeEnabled(false);
                   ActionBar.SetDisplayShowTitleEnabled(false);

                ActionBar.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.actionbar_bg));

                // Created disarmed. StartTimedMode arms it the first time.
                _timedModeUpdateTextTimer = new Timer(UpdatedTimedModesCallback);
                _timedModeUpdateTextTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // setup ui
                SetupViews();
                // SetupViews must come first, because RedrawUI looks up views from the new layout.
                RedrawUI(); //update UI to show loaded data if availbile

                // demo mode dialogs
                if (StaticData.DEMO_MODE)
                {
                    DoDemoDialog();
                }


                // show license dialog and check for update
                this.FinishActivity((int)intentCode.SplashScreen);
                Intent activationIntent = new Intent(this, typeof(LicenseActivation));
                StartActivityForResult(activationIntent, (int)intentCode.ActivationCheck);

                _updateAvailable = false;

                Intent updateIntent = new Intent(this, typeof(ActivityWebUpdater));
                // The extra key is spelled this way on purpose: OnActivityResult reads back the
                // same string, so both must stay identical.
                updateIntent.PutExtra("ExtaCheckOnly", true);
                StartActivityForResult(updateIntent, (int)intentCode.WebUpdate);
            }
            );
        }

        /// <summary>
        /// Raised by the device when its type changes. Both calls marshal to the UI thread
        /// themselves, so the event may arrive on any thread.
        /// </summary>
        private void _device_TypeChanged()
        {
            ShowHideTrigger();
            RedrawUI();
        }


        /// <summary>
        /// Shows the background-correction button only when the device reports background
        /// correction enabled. It posts to the main looper, so it can be called from any thread. It
        /// runs on layout setup and after the correction activity returns.
        /// </summary>
        private void ShowHideBackgroundBtn()
        {
            if (Looper.MainLooper == null) return;
            using (var handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() =>
                {
                    ImageButton bkBtn = (ImageButton)FindViewById(Resource.Id.bkCorrectButton);
                    if (bkBtn == null) return;
                    if (StaticData.ActiveCyclops == null) return;
                    if (StaticData.ActiveCyclops.BackgroundCorrectionEnabled)
                    {
                        bkBtn.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        bkBtn.Visibility = ViewStates.Gone;
                    }
                });
            }
        }

        /// <summary>
        /// The trigger and pressed-trigger buttons appear only for a device that accepts commands
        /// and is connected. The null checks cover calls made before SetupViews has found the
        /// buttons.
        /// </summary>
        private void ShowHideTrigger()
        {
            RunOnUiThread(()=>
            {
                if (_triggerButton == null) return;
                if (_triggerPressedButton == null) return;
                if (StaticData.ActiveCyclops.SupportsCommands && StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
                {
                    _triggerButton.Visibility = ViewStates.Visible;
                    _triggerPressedButton.Visibility = ViewStates.Visible;
                }
                else
                {
                    _triggerButton.Visibility = ViewStates.Gone;
                    _triggerPressedButton.Visibility = ViewStates.Gone;
                }
            });
        }


        /// <summary>
        /// Raised by the device when timed mode fails. StopTimedMode changes view visibility, so it
        /// is sent to the UI thread.
        /// </summary>
        private void _device_TimedModeFailed()
        {
            RunOnUiThread(() =>
            {
                StopTimedMode();
            });
        }

        /// <summary>
        /// Runs on a timer thread. It refreshes the countdown text on the UI thread and re-arms
        /// itself for 500 ms, but only while timed mode is on. The flash pattern in
        /// UpdateTimeModeText depends on this tick rate.
        /// </summary>
        private void UpdatedTimedModesCallback(object o)
        {
            if (StaticData.ActiveCyclops.TimedMode)
            {
                RunOnUiThread(()=>
                    {
                        UpdateTimeModeText();
                    });
                _timedModeUpdateTextTimer.Change(500, Timeout.Infinite);
            }

        }

        private void DoDemoDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.TemperatureIcon1);
            ab.SetTitle(Resource.String.titleError);
            ab.SetMessage("This is a demonstration build\n\nSettings are not saved\nData is not saved\nExport is disabled");
            ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
            ab.Show();
        }

        /// <summary>
        /// Timer-thread callback fired when no GPS fix has arrived for the validity period. It
        /// clears the flag and updates the status text on the UI thread.
        /// </summary>
        private void gpsInvalidateCallback(object o)
        {
            StaticData.GPSValid = false;
            RunOnUiThread(UpdateLocationStatusText);
        }


        /// <summary>
        /// Wires the views of the freshly set layout. It runs after every SetContentView, in
        /// LaunchCallback and on rotation, so handlers attach to the new view instances. The grid
        /// adapter and graph view survive between runs and are reattached. It ends by syncing the
        /// status line with the current connection state.
        /// </summary>
        private void SetupViews()
        {
            _playButton = FindViewById<ImageButton>(Resource.Id.playButton);
            _playButton.Click += _playButton_Click;

            ImageButton expButton = FindViewById<ImageButton>(Resource.Id.expandButton);
            if (expButton != null)
            {
                // Toggles the readings panel between Visible and Gone and turns the expand arrow
                // 180 degrees to match. Any other visibility state is left unchanged.
                expButton.Click += (s, e) =>
                {
                    LinearLayout hideThis = FindViewById<LinearLayout>(Resource.Id.readingsLayout);
                    switch (hideThis.Visibility)
                    {
                        case ViewStates.Gone:
                            hideThis.Visibility = ViewStates.Visible;
                            expButton.Rotation = 0;
                            break;
                        case ViewStates.Visible:
                            hideThis.Visibility = ViewStates.Gone;
                            expButton.Rotation = 180;
                            break;
                    }
                };
            }
            _triggerButton = FindViewById<ImageButton>(Resource.Id.triggerButton);
            _triggerButton.Click += triggerBtn_Click;
            _triggerButton.Touch += _triggerButton_Touch;

            _triggerPressedButton = FindViewById<ImageButton>(Resource.Id.triggerButtonPressed);
            // Converts 150dp to pixels for this screen; at a density of 2.0 that is 300 px. The
            // pressed slider starts shifted by that amount and hidden, and the touch handlers
            // animate it to 0 and back.
            int idleOffset = (int)TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 150, Resources.DisplayMetrics);
            _triggerPressedButton.TranslationX = idleOffset;
            _triggerPressedButton.Visibility = ViewStates.Gone;
            _triggerPressedButtonHiddenOffset = idleOffset;
            ShowHideTrigger();

            //hack for redirecting changed icon (MM version swapped)
            _meltMasterIcon = false;

            // Cached for UpdateTimeModeText, which runs every 500 ms and should not search the
            // view tree each time.
            _timedModeLayout = (LinearLayout)FindViewById(Resource.Id.timedModeLayout);
            _timedModeTextView = (TextView)FindViewById(Resource.Id.timerModeTimer);

            //background correction button
            ImageButton backgroundBtn = (ImageButton)FindViewById(Resource.Id.bkCorrectButton);
            backgroundBtn.Click += (s, e) =>
            {
                Intent bkIntent = new Intent(this, typeof(ActivityBackgroundCorrection));
                StartActivityForResult(bkIntent, (int)intentCode.BackgroundCorrection);
            };
            // Sets the button's starting visibility from the device state. The activity result for
            // BackgroundCorrection calls it again after the user changes the setting.
            ShowHideBackgroundBtn();



            // setup readings list
            if (_gridAdapter == null) _gridAdapter = new ReadingsGridAdapter(this, StaticData.ReadingsList);
            _gridAdapter.ViewInUnits = StaticData.DisplayTUnit;
            ListView readingsGrid = (ListView)FindViewById(Resource.Id.readingGrid);
            readingsGrid.Adapter = _gridAdapter;
            readingsGrid.ItemClick += DataGridItemClick;

            // Outside PRO_MODE the route column header starts hidden.
            if (StaticData.PRO_MODE == false)
            {
                FindViewById(Resource.Id.readingsHeaderRoute1).Visibility = ViewStates.Gone;
            }

            // Forces the next RedrawUI to apply the column flags to the headers of this new
            // layout.
            _columnSettingsChanged = true;


            // graph setup
            if (_graph == null) _graph = new GraphView(this);
            // A view can have only one parent. After a rotation the reused graph still sits in the
            // old layout's container, so it is detached by clearing that container before it is
            // added to the new graphLayout.
            if (_graph.Parent != null) ((ViewGroup)_graph.Parent).RemoveAllViews();
            ((LinearLayout)FindViewById(Resource.Id.graphLayout)).AddView(_graph);


            //gps setup
            _txtViewGps = (TextView)FindViewById(Resource.Id.txtGpsStatus);
            UpdateLocationStatusText();
            if (StaticData.PRO_MODE == false)
            {
                _txtViewGps.Visibility = ViewStates.Gone;
            }

            //tab host setup            
            TabHost tabs = (TabHost)FindViewById(Android.Resource.Id.TabHost);
            // Not every layout variant contains a TabHost, so tabs are built only when one is
            // found. Setup() must be called before adding tabs to a TabHost found by id.
            if (tabs != null)
            {
                tabs.Setup();
                var tabWidget = tabs.TabWidget;

                TabHost.TabSpec t1 = tabs.NewTabSpec(_tabTagGrid);
                t1.SetContent(Resource.Id.readingsLayout);
                View tabView = LayoutInflater.Inflate(Resource.Layout.TabsLayout, null);
                ImageView tabImage1 = (ImageView)tabView.FindViewById(Resource.Id.image);
                tabImage1.SetImageResource(Resource.Drawable.tab_readings);
                // The first indicator starts white. HandleTabChanged repaints all indicators
                // whenever the selection changes.
                tabView.SetBackgroundColor(Android.Graphics.Color.White);
                t1.SetIndicator(tabView);
                tabs.AddTab(t1);

                TabHost.TabSpec t2 = tabs.NewTabSpec(_tabTagGraph);
                t2.SetContent(Resource.Id.graphLayout);
                tabView = LayoutInflater.Inflate(Resource.Layout.TabsLayout, null);
                ImageView tabImage2 = (ImageView)tabView.FindViewById(Resource.Id.image);
                tabImage2.SetImageResource(Resource.Drawable.graph_tab);
                t2.SetIndicator(tabView);
                tabs.AddTab(t2);

                tabs.TabChanged += HandleTabChanged;

                //auto select last tab used
                if (_graphMode) { tabs.SetCurrentTabByTag(_tabTagGraph); } else { tabs.SetCurrentTabByTag(_tabTagGrid); };
            }

            // tweaks if cyclops is MM version
            if (_meltMasterIcon)
            {
                ImageView collectionModeTypeView = FindViewById<ImageView>(Resource.Id.imageViewModeType);
                collectionModeTypeView.SetImageResource(Resource.Drawable.readingstats_ico);
                TextView textCollectionModelTextView = FindViewById<TextView>(Resource.Id.textCollectionMode);
                textCollectionModelTextView.Text = this.Resources.GetString(Resource.String.readingStats);
            }

            ModifiyViewToLight();

            // The timed-mode bar follows the device's current timed-mode flag, so a rebuild during
            // timed mode keeps the countdown visible.
            if (StaticData.ActiveCyclops.TimedMode)
            {
                LinearLayout timedModeLayout = (LinearLayout)FindViewById(Resource.Id.timedModeLayout);
                timedModeLayout.Visibility = ViewStates.Visible;
                UpdateTimeModeText();
            }
            else
            {
                LinearLayout timedModeLayout = (LinearLayout)FindViewById(Resource.Id.timedModeLayout);
                timedModeLayout.Visibility = ViewStates.Gone;
            }

            // Brings the status text, play-button icon and connecting spinner up to date on the
            // new views.
            HandleOnConnectionStateChange(); // update ui connection state
        }

        /// <summary>
        /// Whether the lightweight view is available depends on the current layout containing
        /// lightView. When it is, the choice shows either the compact container or the full
        /// readings layout, hides or shows the expand button, and re-anchors ExtraUI below
        /// whichever panel is visible. AddRule with the same verb replaces the earlier Below
        /// anchor.
        /// </summary>
        private void ModifiyViewToLight()
        {
            LinearLayout lightContainer = FindViewById<LinearLayout>(Resource.Id.lightView);
            if (lightContainer == null)
            {
                _lightweightViewAvailable = false;
            }
            else
            {
                _lightweightViewAvailable = true;
            }
            if (_lightweightViewAvailable)
            {
                if (_lightweightView)
                {
                    lightContainer.Visibility = ViewStates.Visible;
                    FindViewById<LinearLayout>(Resource.Id.readingsLayout).Visibility = ViewStates.Gone;
                    ((RelativeLayout.LayoutParams)FindViewById<LinearLayout>(Resource.Id.ExtraUI).LayoutParameters).AddRule(LayoutRules.Below, Resource.Id.lightView);
                    ImageButton hideBtn = FindViewById<ImageButton>(Resource.Id.expandButton);
                    if (hideBtn != null) hideBtn.Visibility = ViewStates.Gone;
                }
                else
                {
                    lightContainer.Visibility = ViewStates.Gone;
                    FindViewById<LinearLayout>(Resource.Id.readingsLayout).Visibility = ViewStates.Visible;
                    ((RelativeLayout.LayoutParams)FindViewById<LinearLayout>(Resource.Id.ExtraUI).LayoutParameters).AddRule(LayoutRules.Below, Resource.Id.readingsLayout);
                    ImageButton hideBtn = FindViewById<ImageButton>(Resource.Id.expandButton);
                    if (hideBtn != null) hideBtn.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Handles the trigger button by touch. From firmware 2.3 it is press-and-hold: Down sends
        /// trigger-pressed and Up sends trigger-released to the device, each on a background task,
        /// and the slider moves only if the device call reports success. Older firmware fires a
        /// single trigger on Down. With timed mode running, Down asks for confirmation; on yes it
        /// stops timed mode and falls through to the click handler's single-trigger path.
        /// </summary>
        private void _triggerButton_Touch(object sender, View.TouchEventArgs e)
        {

            if (StaticData.ActiveCyclops.SoftwareVersion >= 2.3)
            {
                // press and hold to start log
                if (e.Event.Action == MotionEventActions.Down)
                {
                    // stop timed mode instead of trigger
                    if (StaticData.ActiveCyclops.TimedMode)
                    {
                        ShowStopTimedConfirmDialog(() =>
                        {
                            StopTimedMode();
                            HandleOnConnectionStateChange();
                            triggerBtn_Click(sender, e);
                        });
                        return;
                    }


                    // change background while pressed
                    RunOnUiThread(() =>
                    {
                        // Swaps the background by hand while the finger is down and restores it on
                        // Up, because the touch handler takes over the button's pressed feedback.
                        FindViewById<ImageButton>(Resource.Id.triggerButton).SetBackgroundResource(Resource.Drawable.btn_2x_trigger_pressed);
                    });


                    // set trigger item
                    Task.Run(() =>
                    {
                        // Runs on a background task because it talks to the device. A false result
                        // leaves the slider hidden, so the screen shows nothing the device did not
                        // accept.
                        if (StaticData.ActiveCyclops.SetTriggerPressed())
                        {
                            // slide on screen slider
                            RunOnUiThread(() =>
                            {
                                // Animate() on a view returns that view's single property
                                // animator, so these three calls set the duration, target and
                                // start of one 300 ms slide to the on-screen position.
                                _triggerPressedButton.Animate().SetDuration(300);
                                _triggerPressedButton.Animate().TranslationX(0);
                                _triggerPressedButton.Animate().Start();
                            }
                            );
                        }
                        else { return; }
                    }
                    );
                    return;
                }

                // press and release to end
                if (e.Event.Action == MotionEventActions.Up)
                {
                    // restore background on release
                    RunOnUiThread(() =>
                    {
                        FindViewById<ImageButton>(Resource.Id.triggerButton).SetBackgroundResource(Resource.Drawable.btn_trigger);
                    });

                    // set trigger item
                    Task.Run(() =>
                    {
                        // Only devices reporting an active remote latch get the pause before
                        // release.
                        if (StaticData.ActiveCyclops.RemoteLatchActive)
                        {
                            Thread.Sleep(1400); //wait for button latch to activate - prevents use from starting and stopping too quickly.
                        }
                        if (StaticData.ActiveCyclops.SetTriggerReleased())
                        {
                            // slide off screen slider
                            RunOnUiThread(() =>
                            {
                                _triggerPressedButton.Animate().SetDuration(300);
                                _triggerPressedButton.Animate().TranslationX(_triggerPressedButtonHiddenOffset);
                                _triggerPressedButton.Animate().Start();
                            }
                            );
                        }
                        else { return; }
                    }
                    );
                    return;
                }

                return;
            }
            else
            {
                // pressed down
                if (e.Event.Action == MotionEventActions.Down)
                {
                    // stop timed mode instead of trigger
                    if (StaticData.ActiveCyclops.TimedMode)
                    {
                        ShowStopTimedConfirmDialog(() =>
                        {
                            StopTimedMode();
                            HandleOnConnectionStateChange();
                            triggerBtn_Click(sender, e);
                        });
                        return;
                    }

                    // Older firmware has no held state. One background task slides the slider in,
                    // blocks on SingleTrigger, then slides it back out.
                    Task.Run(() =>
                    {
                        // slide on screen slider
                        RunOnUiThread(() =>
                        {
                            _triggerPressedButton.Animate().SetDuration(300);
                            _triggerPressedButton.Animate().TranslationX(0);
                            _triggerPressedButton.Animate().Start();
                        }
                        );
                        //trigger reading
                        StaticData.ActiveCyclops.SingleTrigger();

                        //slide off screen slider
                        RunOnUiThread(() =>
                        {
                            _triggerPressedButton.Animate().SetDuration(300);
                            _triggerPressedButton.Animate().TranslationX(_triggerPressedButtonHiddenOffset);
                            _triggerPressedButton.Animate().Start();
                        }
                        );
                        return;
                    }
                   );
                }
                e.Handled = true; //forces button to go back off on button release
            }
        }

        /// <summary>
        /// Takes one reading with a spinner. In timed mode it first asks for confirmation, then
        /// stops timed mode and calls itself again; the second call passes the guard because
        /// TimedMode is then false. The spinner is built on first use and rebuilt after OnPause
        /// discards it.
        /// </summary>
        private void triggerBtn_Click(object sender, EventArgs e)
        {
            if (StaticData.ActiveCyclops.TimedMode)
            {
                ShowStopTimedConfirmDialog(() =>
                {
                    StopTimedMode();
                    triggerBtn_Click(sender, e);
                });
                return;
            }

            if (_triggerDialog == null)
            {
                _triggerDialog = new ProgressDialog(this);
                _triggerDialog.SetTitle(Resource.String.dialogTriggerTitle);
                _triggerDialog.SetIcon(Resource.Drawable.trigger_button_norm_small);
                _triggerDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
                _triggerDialog.SetMessage(Resources.GetString(Resource.String.info1));
            }

            _triggerDialog.Show();



            Task triggerTask = new Task(() =>
                {
                    StaticData.ActiveCyclops.SingleTrigger();
                    // The null-conditional read covers the case where OnPause disposed and cleared
                    // the dialog while the trigger was still running.
                    RunOnUiThread(() => { _triggerDialog?.Dismiss(); });
                }
                );

            triggerTask.Start();
        }

        /// <summary>
        /// Play button toggles the connection. When the device is Lost or Disconnected it opens the
        /// device list, and the choice comes back as BTConnectRequest. In any other state,
        /// Connecting included, it stops timed mode and disconnects. _connectionActive is cleared
        /// first so the resulting state event does not stop timed mode a second time.
        /// </summary>
        void _playButton_Click(object sender, EventArgs e)
        {
            if (_noBluetooth)
            {
                Toast.MakeText(this, Resources.GetString(Resource.String.toastNoBluetooth), ToastLength.Long).Show();
                return;
            }
            if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost ||
                StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected)
            {
                // start device list activity
                Intent serverIntent = new Intent(this, typeof(DeviceList));
                StartActivityForResult(serverIntent, (int)intentCode.BTConnectRequest);
            }
            else
            {
                StopTimedMode();
                _connectionActive = false;
                StaticData.ActiveCyclops.Disconnect();
            }
        }

        /// <summary>
        /// Opens a detail dialog for the tapped row. With NewestFirst the table is reversed, so the
        /// row position maps to Count - 1 - position: with 10 readings, row 0 is index 9.
        /// Temperatures are converted from the reading's own unit to the display unit with one
        /// decimal place. OK stores the trimmed notes, the map button opens a geo intent, and
        /// Delete removes the reading at once.
        /// </summary>
        private void DataGridItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            string tempUnit = "°" + StaticData.DisplayTUnit.ToString();
            View dialogView = LayoutInflater.Inflate(Resource.Layout.GridEditDialog, null);
            int selectedIndex = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.NewestFirst) != 0) ? StaticData.ReadingsList.Count - 1 - e.Position : e.Position;
            TemperatureReading tr = StaticData.ReadingsList[selectedIndex];

            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.reading_rdy);

            ab.SetTitle(tr.ReadingTime.ToString("f"));

            string raw = (TemperatureUnits.Convert(tr.ReadingTemperature, tr.TemperatureUnit, StaticData.DisplayTUnit)).ToString("F1") + tempUnit;
            string average = (TemperatureUnits.Convert(tr.AverageTemperature, tr.TemperatureUnit, StaticData.DisplayTUnit)).ToString("F1") + tempUnit;
            string min = (TemperatureUnits.Convert(tr.MinTemperature, tr.TemperatureUnit, StaticData.DisplayTUnit)).ToString("F1") + tempUnit;
            string max = (TemperatureUnits.Convert(tr.MaxTemperature, tr.TemperatureUnit, StaticData.DisplayTUnit)).ToString("F1") + tempUnit;
            string window = "";

            EditText notesBox = null;

            // Exceptions while filling the fields are swallowed, so a layout without one of these
            // views leaves the later fields empty, including notesBox, but the dialog still opens.
            try
            {
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueRdg)).Text = raw;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueAvg)).Text = average;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueMin)).Text = min;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueMax)).Text = max;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueEmi)).Text = tr.Emissivity.ToString("F2");
                window = tr.WindowCompEnabled ? tr.WindowComp.ToString("F3") : Resources.GetString(Resource.String.dialogNotUsed);
                ((TextView)dialogView.FindViewById(Resource.Id.textViewValueWindow)).Text = window;
                notesBox = (EditText)dialogView.FindViewById(Resource.Id.editNotes);
                if (notesBox != null)
                {
                    notesBox.Text = tr.Notes;
                    notesBox.KeyPress += notesBox_KeyPress;
                }
            }
            catch { }

            // Location text depends on mode: PRO_MODE shows the stored coordinates, adding a
            // distance line while GPS is running, or the not-set label. Other modes show the label
            // that names the needed mode.
            if (StaticData.PRO_MODE)
            {
                if (tr.hasGpsLocation)
                {
                    string locationStr = tr.GpsLocationString;
                    if (StaticData.GPSActive)
                    {
                        float[] dist = { 0 };
                        locationStr += "\n(" + string.Format(Resources.GetString(Resource.String.label_distance), dist[0].ToString("F0")) + ")";
                    }

                    window = "\n" + locationStr;
                }
                else
                {
                    window = Resources.GetString(Resource.String.dialogNotSet);
                }
            }
            else
            {
                window = Resources.GetString(Resource.String.expModeOnly);
            }
            ((TextView)dialogView.FindViewById(Resource.Id.textGpsLocation)).Text = window;

            ab.SetView(dialogView);



            ab.SetPositiveButton(Resource.String.ok, (s, e1) =>
            {
                if (notesBox != null)
                {
                    tr.Notes = notesBox.Text.Trim();
                }
                // Assigning through the indexer writes the edited reading back to its slot, and
                // invalidating the adapter makes the table redraw the row.
                StaticData.ReadingsList[selectedIndex] = tr;
                _gridAdapter.NotifyDataSetInvalidated();
            });
            if (tr.hasGpsLocation)
            {
                ab.SetNeutralButton(Resource.String.label_GMaps, (s, e1) =>
                {
                    // Builds an Android geo URI that centres on the reading's coordinates and
                    // labels the pin with the reading in display units, then hands it to whatever
                    // app handles geo links.
                    string geoStr = "geo:" + tr.GpsLocationString + "?q=" + tr.GpsLocationString + " (" +
                            (TemperatureUnits.Convert(tr.ReadingTemperature, tr.TemperatureUnit, StaticData.DisplayTUnit)).ToString("F1") + tempUnit + ")";
                    Intent geoIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(geoStr));
                    this.StartActivity(geoIntent);
                }
            );
            }
            ab.SetNegativeButton(Resource.String.delete, (s, e1) =>
            {
                // Removal here leaves the stored min, max and average of the other readings as
                // they were. The EditPointRequest result path, by contrast, recalculates them
                // after a delete.
                StaticData.ReadingsList.RemoveAt(selectedIndex);
                _gridAdapter.NotifyDataSetInvalidated();
            });
            ab.Show();
        }

        /// <summary>
        /// Enter hides the soft keyboard and is consumed, so the notes box gets no line break.
        /// Every other key is marked unhandled so the EditText processes it as usual.
        /// </summary>
        private void notesBox_KeyPress(object sender, View.KeyEventArgs e)
        {
            if (e.KeyCode == Keycode.Enter)
            {


                InputMethodManager inputManager = (InputMethodManager)GetSystemService(Context.InputMethodService);
                inputManager.HideSoftInputFromWindow(((EditText)sender).WindowToken, HideSoftInputFlags.None);
                e.Handled = true;
                return;
            }
            e.Handled = false;
        }

        /// <summary>
        /// Paints every tab indicator black and the current one white, then records whether the
        /// graph tab is selected. Any tab whose tag is not the grid tag counts as graph mode.
        /// </summary>
        private void HandleTabChanged(object sender, TabHost.TabChangeEventArgs e)
        {
            TabHost tabs = (TabHost)FindViewById(Android.Resource.Id.TabHost);
            for (int i = 0; i < tabs.TabWidget.TabCount; i++)
            {
                tabs.TabWidget.GetChildTabViewAt(i).SetBackgroundColor(Android.Graphics.Color.Black);
            }
            tabs.CurrentTabView.SetBackgroundColor(Android.Graphics.Color.White);


            _graphMode = true;
            if (tabs.CurrentTabTag == _tabTagGrid) _graphMode = false;

        }



        // ########################################################################### ACTION MENU ################################################


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The manual-mode item appears only in PRO_MODE. The mode-control item is always
            // hidden.
            this.MenuInflater.Inflate(Resource.Menu.actionbarmenu, menu);

            menu.FindItem(Resource.Id.menuItemManualMode).SetVisible(StaticData.PRO_MODE);
            menu.FindItem(Resource.Id.menu_mode_control).SetVisible(false);
            return true;
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            return base.OnPrepareOptionsMenu(menu);
        }



        // fix rotation config changes
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // Because the activity handles orientation changes itself, this runs instead of a
            // recreate. It also receives screen-size and keyboard changes, so the layout is
            // rebuilt only when portrait and landscape actually swap. The custom action bar view
            // is set again, then the layout, views and values are rebuilt in the same order as at
            // launch.
            bool portrait = newConfig.Orientation == Android.Content.Res.Orientation.Portrait;

            if (portrait != _screenPortrait)
            {
                _screenPortrait = portrait;

                // setup custom action bar
                ActionBar.SetCustomView(Resource.Layout.ActionBarLayout);

                SetContentView(Resource.Layout.Launch);
                SetupViews();
                RedrawUI();

            }

            base.OnConfigurationChanged(newConfig);

        }

        /// <summary>
        /// Dispatches action-bar items. The display unit is captured first and compared after the
        /// switch, so every unit item shares one call to UpdateStoredTemperatureUnits, and only
        /// when the unit actually changed.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            Intent cIntent;

            int id = item.ItemId;
            TemperatureUnits.UnitTypes unit = StaticData.DisplayTUnit;
            switch (id)
            {
                case Resource.Id.menu_menu_advanced:
                    // Opening the advanced submenu adjusts its items each time. Data manager and
                    // emissivity need a device that accepts commands, and the lightweight toggle
                    // is shown only when the current layout supports it, with its check mark
                    // synced.
                    if (item.HasSubMenu)
                    {
                        IMenuItem dataManagerItem = item.SubMenu.FindItem(Resource.Id.EditMenu_DataManager);
                        IMenuItem emItem = item.SubMenu.FindItem(Resource.Id.menu_toggle_emiss_selector);
                        if (StaticData.ActiveCyclops.SupportsCommands)
                        {
                            dataManagerItem.SetVisible(true);
                            emItem.SetVisible(true);
                        }
                        else
                        {
                            dataManagerItem.SetVisible(false);
                            emItem.SetVisible(false);
                        }

                        IMenuItem lightItem = item.SubMenu.FindItem(Resource.Id.menu_toggle_lightweight_view);
                        lightItem.SetChecked(_lightweightView);
                        if (!_lightweightViewAvailable)
                        {
                            lightItem.SetVisible(false);
                        }
                        else
                        {
                            lightItem.SetVisible(true);
                        }
                        
                    }
                    break;
                case Resource.Id.menu_toggle_lightweight_view:
                    _lightweightView = !_lightweightView;
                    item.SetChecked(_lightweightView);
                    ModifiyViewToLight();
                    RedrawUI();
                    break;
                case Resource.Id.menu_toggle_emiss_selector:
                    ShowEmissSelectDialog();
                    break;
                case Resource.Id.menu_toggle_trigger_mode:
                    ShowTriggerModeDialog();
                    break;
                case Resource.Id.menu_units_temp:
                    ShowUnitsDialog();
                    break;
                case Resource.Id.menu_unit_C:
                    StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.C;
                    _useInstrumentUnits = false;
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_unit_F:
                    StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.F;
                    _useInstrumentUnits = false;
                    item.SetChecked(true);
                    break;
               case Resource.Id.menu_unit_K:
                    StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.K;
                    _useInstrumentUnits = false;
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_unit_R:
                    StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.R;
                    _useInstrumentUnits = false;
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_unit_instrument:
                    // Instrument units take the device's current unit now, and _useInstrumentUnits
                    // keeps them following it on later readings.
                    StaticData.DisplayTUnit = StaticData.ActiveCyclops.TemperatureUnit;
                    _useInstrumentUnits = true;
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_connect_cyclops:
                case Resource.Id.EditMenu_ConnectFile:
                    // The no-Bluetooth toast applies only to the device item, so loading a file
                    // still works on hardware without Bluetooth.
                    if (_noBluetooth && id == Resource.Id.menu_connect_cyclops)
                    {
                        Toast.MakeText(this, Resources.GetString(Resource.String.toastNoBluetooth), ToastLength.Long).Show();
                    }
                    else if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost || StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected || id == Resource.Id.EditMenu_ConnectFile)
                    {
                        // start device list activity
                        cIntent = new Intent(this, typeof(DeviceList));
                        // Loading a file drops the live connection. When connected, the user
                        // confirms first, and doAction runs only after yes. The device list then
                        // opens in file mode, and its result arrives as BTConnectRequest with
                        // file_mode set.
                        if (id == Resource.Id.EditMenu_ConnectFile)
                        { 
                            Action doAction = () =>
                            {
                                StopTimedMode();
                                _connectionActive = false;
                                StaticData.ActiveCyclops.Disconnect();
                                cIntent.PutExtra("file_mode", true);
                                StartActivityForResult(cIntent, (int)intentCode.BTConnectRequest);
                            };
                            if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
                            {
                                ShowDisconnectConfirmDialog(doAction);
                            }
                            else
                            {
                                doAction();
                            }
                        }
                        else
                        {
                            cIntent.PutExtra("file_mode", false);
                            StartActivityForResult(cIntent, (int)intentCode.BTConnectRequest);
                        }
                    }
                    else
                    {
                        // The connect item chosen while connected or connecting acts as
                        // disconnect, the same as the play button.
                        StopTimedMode();
                        _connectionActive = false;
                        StaticData.ActiveCyclops.Disconnect();
                    }
                    break;
                case Resource.Id.menu_toggle_gps_on:
                    RunGps(true);
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_toggle_gps_off:
                    RunGps(false);
                    item.SetChecked(true);
                    break;
                case Resource.Id.menu_about:
                    ShowAboutDialog();
                    break;

                case Resource.Id.menu_gps_locations:
                    Intent locationIntent = new Intent(this, typeof(ActivityLocationList));
                    StartActivityForResult(locationIntent, (int)intentCode.RouteList);
                    break;
                case Resource.Id.menu_bk_correct:
                    Intent bkIntent = new Intent(this, typeof(ActivityBackgroundCorrection));
                    StartActivityForResult(bkIntent, (int)intentCode.BackgroundCorrection);
                    break;
                case Resource.Id.menu_clear_readings:
                    ConfirmClearData();
                    break;
                case Resource.Id.menu_export_SD_csv:
                    SdCardExportCsv();
                    break;
                case Resource.Id.menu_export_SD_xml:
                    SdCardExportXml();
                    break;
                case Resource.Id.menu_graph_settings:
                    ShowChartSettingsDialog();
                    break;
                case Resource.Id.menu_table_settings:
                    ShowTableSettingsDialog();
                    break;
                case Resource.Id.menu_timed_mode:
                    ShowTimedModeDialog();
                    break;
                case Resource.Id.menu_mode_control:
                    ShowProcessingModeDialog();
                    break;
                case Resource.Id.EditMenu_DataManager:
                    // The data manager needs a connected device that accepts commands. Otherwise
                    // an information dialog explains why nothing opens.
                    if (StaticData.ActiveCyclops.SupportsCommands && StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
                    {
                        Intent dataManagerIntent = new Intent(this, typeof(ActivityDataManager));
                        StartActivityForResult(dataManagerIntent, (int)intentCode.DataManager);
                    }
                    else
                    {
                        AlertDialog.Builder ab = new AlertDialog.Builder(this);
                        ab.SetTitle(Resource.String.titleAction);
                        ab.SetIcon(Resource.Drawable.info_icon);
                        ab.SetMessage(Resource.String.doactionnotconnected);
                        ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                        ab.Show();
                    }
                    break;
            }


            if (unit != StaticData.DisplayTUnit) UpdateStoredTemperatureUnits();

            return base.OnOptionsItemSelected(item);
        }


        // Overriden dialogs

        private void ShowUnitsDialog()
        {
            // Preselects Instrument when units follow the device, otherwise the radio button for
            // the current unit. On OK the new choice is applied, and the stored data is converted
            // only if the resulting unit differs. Choosing Instrument while the device already
            // uses the current unit changes the flag without a redraw.
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            View dialogView = LayoutInflater.Inflate(Resource.Layout.UnitsSelectDialog, null);
            RadioButton selectC = (RadioButton)dialogView.FindViewById(Resource.Id.menu_unit_C);
            RadioButton selectF = (RadioButton)dialogView.FindViewById(Resource.Id.menu_unit_F);
            RadioButton selectK = (RadioButton)dialogView.FindViewById(Resource.Id.menu_unit_K);
            RadioButton selectR = (RadioButton)dialogView.FindViewById(Resource.Id.menu_unit_R);
            RadioButton selectI = (RadioButton)dialogView.FindViewById(Resource.Id.menu_unit_instrument);

            if (_useInstrumentUnits)
            {
                selectI.Checked = true;
            }
            else
            {
                switch (StaticData.DisplayTUnit)
                {
                    case TemperatureUnits.UnitTypes.C:
                        selectC.Checked = true;
                        break;
                    case TemperatureUnits.UnitTypes.F:
                        selectF.Checked = true;
                        break;
                    case TemperatureUnits.UnitTypes.K:
                        selectK.Checked = true;
                        break;
                    case TemperatureUnits.UnitTypes.R:
                        selectR.Checked = true;
                        break;
                }
            }

            ab.SetTitle(Resource.String.menu_units_temp);
            ab.SetIcon(Resource.Drawable.temp_convert_icon2);
            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                TemperatureUnits.UnitTypes unit = StaticData.DisplayTUnit;
                if (selectI.Checked)
                {
                    StaticData.DisplayTUnit = StaticData.ActiveCyclops.TemperatureUnit;
                    _useInstrumentUnits = true;
                }
                else
                {
                    _useInstrumentUnits = false;
                    if (selectC.Checked) StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.C;
                    if (selectF.Checked) StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.F;
                    if (selectK.Checked) StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.K;
                    if (selectR.Checked) StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.R;
                }
                if (unit != StaticData.DisplayTUnit) UpdateStoredTemperatureUnits();
            });
            ab.Show();
        }

        /// <summary>
        /// Timed mode can be set up only with a connected device; otherwise the dialog just says
        /// so. The picker is bounded by the device's interval limits. OK stores the interval first,
        /// so StartTimedMode uses it, then starts or stops timed mode and refreshes the status
        /// line.
        /// </summary>
        private void ShowTimedModeDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.timer_icon2);
            ab.SetTitle(Resource.String.menu_timed_mode);
            if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
            {


                View dialogView = LayoutInflater.Inflate(Resource.Layout.TimedModeDialog, null);
                NumberPicker numberPicker = (NumberPicker)dialogView.FindViewById(Resource.Id.timedModeNumberPicker);
                numberPicker.MaxValue = CyclopsDevice.TimedIntervalMax;
                numberPicker.MinValue = CyclopsDevice.TimedIntervalMin;
                numberPicker.Value = StaticData.ActiveCyclops.TimedModeInterval;


                CheckBox enabledCheck = (CheckBox)dialogView.FindViewById(Resource.Id.timedModeEnabledCheck);
                enabledCheck.Checked = StaticData.ActiveCyclops.TimedMode;

                ab.SetPositiveButton(Resource.String.ok, (s, e) =>
                {

                    StaticData.ActiveCyclops.TimedModeInterval = numberPicker.Value;

                    if (enabledCheck.Checked)
                    {
                        StartTimedMode();
                        // Starting timed mode also switches statistics processing to the logger
                        // side.
                        StaticData.ReadingsProcessor.loggerProcessing = true;
                    }
                    else
                    {
                        StopTimedMode();
                    }
                    HandleOnConnectionStateChange();
                });
                if (StaticData.ActiveCyclops.SupportsCommands)
                {
                    // Devices that accept commands hide the note that their interval cannot be
                    // configured.
                    dialogView.FindViewById(Resource.Id.timeModeNoConfigMsg).Visibility = ViewStates.Gone;
                }
                ab.SetView(dialogView);
            }
            else
            {
                ab.SetMessage(Resource.String.label_TimedModeNotCon);
                ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
            }
            ab.Show();
        }

        /// <summary>
        /// Sets the device flag, shows the countdown bar and arms the text timer for a first tick
        /// after 1000 ms. Devices that accept commands also get five single triggers 200 ms apart
        /// on a background task, about one second in all, without holding up the UI thread.
        /// </summary>
        private void StartTimedMode()
        {
            StaticData.ActiveCyclops.TimedMode = true;
            LinearLayout timedModeLayout = (LinearLayout)FindViewById(Resource.Id.timedModeLayout);
            timedModeLayout.Visibility = ViewStates.Visible;
            UpdateTimeModeText();
            _timedModeUpdateTextTimer.Change(1000, Timeout.Infinite);

            if (StaticData.ActiveCyclops.SupportsCommands)
            {
                Task.Factory.StartNew(() =>
                {
                    for (int i = 0; i < 5; i++)
                    {
                        StaticData.ActiveCyclops.SingleTrigger();
                        Thread.Sleep(200);
                    }
                });
            }
        }

        /// <summary>
        /// The null checks let this run from OnDestroy or from callbacks before a layout exists.
        /// The text timer is not disarmed here; its callback sees TimedMode false and stops
        /// re-arming.
        /// </summary>
        private void StopTimedMode()
        {
            if (StaticData.ActiveCyclops != null)
            {
                StaticData.ActiveCyclops.TimedMode = false;
            }
            LinearLayout timedModeLayout = (LinearLayout)FindViewById(Resource.Id.timedModeLayout);
            if (timedModeLayout != null)
            {
                timedModeLayout.Visibility = ViewStates.Gone;
            }

        }


        /// <summary>
        /// Shared by all instances. It counts 500 ms ticks while the countdown sits at zero and
        /// drives the flashing of the timed-mode bar.
        /// </summary>
        private static int flashCounter = 0;
        /// <summary>
        /// Set once the countdown has sat at zero long enough for the bar's first blink. From then
        /// until a non-zero value arrives, the wait label replaces the number.
        /// </summary>
        bool _timedModeWaitElapsed = false;
        private TextView _timedModeTextView = null;
        private LinearLayout _timedModeLayout = null;
        private bool _meltMasterIcon = false;
        /// <summary>
        /// Shows seconds to the next reading, or the wait label once zero has lasted. At zero,
        /// successive ticks run flashCounter 0→1, 1→2, then at 2 the bar hides and waiting starts
        /// (→3), and at 3 it shows again and restarts at 1. The bar is hidden one tick in three.
        /// Calls from SetupViews and StartTimedMode also advance the count. Any non-zero value
        /// resets both the counter and the wait state.
        /// </summary>
        private void UpdateTimeModeText()
        {
            int value = StaticData.ActiveCyclops.TimedModeSecondsToNextReading;
            string timmerStr = value.ToString();
            if (_timedModeWaitElapsed)
            {
                _timedModeTextView.Text = Resources.GetString(Resource.String.label_TimedModeWait);

            }
            else
            {
                _timedModeTextView.Text = timmerStr;
            }

            if (value == 0)
            {
                if (flashCounter == 2)
                {
                    _timedModeLayout.Visibility = ViewStates.Gone;
                    _timedModeWaitElapsed = true;
                }
                if (flashCounter == 3)
                {
                    _timedModeLayout.Visibility = ViewStates.Visible;
                    flashCounter = 0;
                }
                flashCounter++;
            }
            else
            {
                _timedModeLayout.Visibility = ViewStates.Visible;
                flashCounter = 0;
                _timedModeWaitElapsed = false;
            }
        }

        /// <summary>
        /// Disabled in demo builds. The suggested name is "Export" with a day, month, two-digit
        /// year, dash and 24-hour time stamp, or in file mode the loaded file's name with .csv. On
        /// OK, .csv is appended unless the name already ends with it in any letter case, so "data"
        /// becomes "data.csv" and "data.txt" becomes "data.txt.csv". The file goes to the SD folder
        /// with the current column flags, and ExportResultDialog reports the outcome.
        /// </summary>
        private void SdCardExportCsv()
        {
            if (StaticData.DEMO_MODE)
            {
                DoDemoDialog();
                return;
            }
            string FileName = "Export" + DateTime.Now.ToString("ddMMyy-HHmmss") + ".csv";
            if (_fileMode)
            {
                FileName = System.IO.Path.GetFileNameWithoutExtension(_offlineFile) + ".csv";
            }
            
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetTitle(Resource.String.ExportDialogTitle);
            ab.SetIcon(Resource.Drawable.export_icon_1);
            EditText fileNameBox = new EditText(this);
            fileNameBox.Text = FileName;
            ab.SetView(fileNameBox);
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                FileName = fileNameBox.Text;

                if (System.IO.Path.GetExtension(FileName).ToLower() != ".csv")
                    FileName = FileName + ".csv";
                string path = SDExport.GetSDPath(FileName);
                SDExport.ExportCSVWithDialog(this, path, StaticData.ReadingsProcessor.GetXMLClass(), ExportResultDialog, _displayedColumns);
                       
            });
            ab.SetNegativeButton(Resource.String.cancel, (s, e) => { return; });
            ab.Show();
        }

        /// <summary>
        /// Works like the CSV export but writes XML without column flags. In file mode the
        /// suggested name is the loaded file's own name, extension included, so accepting it
        /// targets the same file name in the export folder.
        /// </summary>
        private void SdCardExportXml()
        {
            if (StaticData.DEMO_MODE)
            {
                DoDemoDialog();
                return;
            }
            string FileName = "Export" + DateTime.Now.ToString("ddMMyy-HHmmss") + ".xml";
            if (_fileMode)
            {
                FileName = _offlineFile;
            } 
            
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetTitle(Resource.String.ExportDialogTitle);
            ab.SetIcon(Resource.Drawable.export_icon_1);
            EditText fileNameBox = new EditText(this);
            fileNameBox.Text = FileName;
            ab.SetView(fileNameBox);
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                FileName = fileNameBox.Text;

                if (System.IO.Path.GetExtension(FileName).ToLower() != ".xml")
                    FileName = FileName + ".xml";                   
                string path = SDExport.GetSDPath(FileName);
                SDExport.ExportXMLWithDialog(this, path, StaticData.ReadingsProcessor.GetXMLClass(), ExportResultDialog);
                      
            });
            ab.SetNegativeButton(Resource.String.cancel, (s, e) => { return; });
            ab.Show();
        }

        /// <summary>
        /// Shows only the file's name, without its folder, in the success message.
        /// </summary>
        private void ExportResultDialog(bool result, string fileName)
        {
            string name = System.IO.Path.GetFileName(fileName);
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.export_icon_3);
            ab.SetTitle(Resource.String.titleExportResult);
            if (result)
            {
                ab.SetMessage(string.Format(Resources.GetString(Resource.String.msgExportSuccess), name));
            }
            else
            {
                ab.SetMessage(Resource.String.msgExportFail);
            }
            ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
            ab.Show();
        }

        /// <summary>
        /// Checkboxes start from the current flags. On OK they are OR-ed into a new value. If
        /// nothing at all is checked, the instant column is forced on so the table never ends up
        /// with no columns. NewestFirst and Route count here too: checking only NewestFirst keeps
        /// that value as it is.
        /// </summary>
        private void ShowTableSettingsDialog()
        {
            View dialogView = LayoutInflater.Inflate(Resource.Layout.TableSettingsDialog, null);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Rdg)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Instant) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Avg)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Average) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Max)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Max) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Min)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Min) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Emiss)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Emissivity) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Time)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.DateTime) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Window)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Window) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.GPS)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Location) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Notes)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Notes) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.BkCor)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Background) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.NewOnTop)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.NewestFirst) != 0;
            ((CheckBox)dialogView.FindViewById(Resource.Id.Route)).Checked = (_displayedColumns & SavedSettings.DisplayedColumnsFlags.Route) != 0;

            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.actionbar_sliders_icon);
            ab.SetTitle(Resource.String.menu_table_settings);
            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                SavedSettings.DisplayedColumnsFlags flags = SavedSettings.DisplayedColumnsFlags.NoColumns;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Rdg)).Checked ? SavedSettings.DisplayedColumnsFlags.Instant : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Avg)).Checked ? SavedSettings.DisplayedColumnsFlags.Average : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Max)).Checked ? SavedSettings.DisplayedColumnsFlags.Max : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Min)).Checked ? SavedSettings.DisplayedColumnsFlags.Min : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Emiss)).Checked ? SavedSettings.DisplayedColumnsFlags.Emissivity : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Time)).Checked ? SavedSettings.DisplayedColumnsFlags.DateTime : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Window)).Checked ? SavedSettings.DisplayedColumnsFlags.Window : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.GPS)).Checked ? SavedSettings.DisplayedColumnsFlags.Location : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Notes)).Checked ? SavedSettings.DisplayedColumnsFlags.Notes : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.BkCor)).Checked ? SavedSettings.DisplayedColumnsFlags.Background : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.NewOnTop)).Checked ? SavedSettings.DisplayedColumnsFlags.NewestFirst : 0;
                flags |= ((CheckBox)dialogView.FindViewById(Resource.Id.Route)).Checked ? SavedSettings.DisplayedColumnsFlags.Route : 0;
                if (flags == SavedSettings.DisplayedColumnsFlags.NoColumns)
                {
                    flags = SavedSettings.DisplayedColumnsFlags.Instant;
                }
                _displayedColumns = flags;
                _columnSettingsChanged = true;
                RedrawUI();
            });
            ab.Show();
        }


        /// <summary>
        /// The positive button is labelled cancel and the negative one is the yes-delete button.
        /// Cancel only counts towards the updater shortcut. Delete empties the list and replaces
        /// the processor with a fresh one, carrying over the logging mode and display unit, then
        /// refreshes the summary and table.
        /// </summary>
        private void ConfirmClearData()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.reading_clear);
            ab.SetTitle(Resource.String.titleAlert);
            ab.SetMessage(Resource.String.dialogClearAll);
            ab.SetPositiveButton(Resource.String.cancel, (s, e) =>
                {
                    _updateClick ++;
                    if (_updateClick == 6)
                    {
                        Intent updateIntent = new Intent(this, typeof(ActivityWebUpdater));
                        StartActivityForResult(updateIntent, (int)intentCode.WebUpdate);
                    }
                }
                );
            ab.SetNegativeButton(Resource.String.dialogDeleteYes, (s, e) =>
                {
                    _updateClick = 0;
                    StaticData.ReadingsList.Clear();
                    TemperatureDataXml.loggingModes lm = StaticData.ReadingsProcessor.LoggingMode;
                    StaticData.ReadingsProcessor = new TemperatureData();
                    StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
                    StaticData.ReadingsProcessor.LoggingMode = lm;

                    RedrawUI();
                    _gridAdapter.NotifyDataSetChanged();
                }
            );
            ab.Show();
        }

        /// <summary>
        /// Marshalled to the UI thread because it is reached from the connection event, which can
        /// arrive on another thread.
        /// </summary>
        private void ShowConnectFailedDialog()
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder ab = new AlertDialog.Builder(this);
                ab.SetIcon(Resource.Drawable.error_icon_1);
                ab.SetTitle(Resource.String.titleConnecting);
                ab.SetMessage(Resource.String.err_connectFail);
                ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                ab.Show();
            });
        }

        private void ShowFileErrorDialog()
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder ab = new AlertDialog.Builder(this);
                ab.SetIcon(Resource.Drawable.error_icon_1);
                ab.SetTitle(Resource.String.SelDeviceAltItemFile);
                ab.SetMessage("Unable to access storage");
                ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                ab.Show();
            });
        }

        /// <summary>
        /// Runs yesAction only when the user confirms. Cancel does nothing.
        /// </summary>
        private void ShowDisconnectConfirmDialog(Action yesAction)
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder ab = new AlertDialog.Builder(this);
                ab.SetIcon(Resource.Drawable.error_icon_1);
                ab.SetTitle(Resource.String.menu_connectedMessage);
                ab.SetMessage(Resource.String.err_offlineDisconnect);
                ab.SetPositiveButton(Resource.String.dialogDeleteYes, (s, e) =>
                {
                    yesAction();
                });
                ab.SetNegativeButton(Resource.String.cancel, (s, e) => { return; });
                ab.Show();
            });
        }

        /// <summary>
        /// Used by every trigger path while timed mode is running. The action usually stops timed
        /// mode and then triggers.
        /// </summary>
        private void ShowStopTimedConfirmDialog(Action yesAction)
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder ab = new AlertDialog.Builder(this);
                ab.SetIcon(Resource.Drawable.timer_icon2);
                ab.SetTitle(Resource.String.ConnectTimedTitle);
                ab.SetMessage(Resource.String.ConnectTimedMess);
                ab.SetPositiveButton(Resource.String.dialogDeleteYes, (s, e) =>
                {
                    yesAction();
                });
                ab.SetNegativeButton(Resource.String.cancel, (s, e) => { return; });
                ab.Show();
            });
        }

        /// <summary>
        /// Builds the dialog once and shows it only when it is not already on screen, so repeated
        /// OnStart checks leave at most one visible copy.
        /// </summary>
        private void ShowLowDiskDialog()
        {
            RunOnUiThread(() =>
            {
                if (_lowDiskDialog == null)
                {
                    AlertDialog.Builder ab = new AlertDialog.Builder(this);
                    ab.SetIcon(Resource.Drawable.TemperatureIcon1);
                    ab.SetTitle(Resource.String.titleError);
                    ab.SetMessage(Resource.String.errLowDisk);
                    ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                    _lowDiskDialog = ab.Create();
                }

                if (!_lowDiskDialog.IsShowing)
                {
                    _lowDiskDialog.Show();
                }
            });
        }

        /// <summary>
        /// The first radio button sets loggerProcessing to true and the second to false. Timed mode
        /// and a Connected state also set it to true elsewhere, so the choice can be overridden
        /// later.
        /// </summary>
        private void ShowProcessingModeDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.info_icon);
            ab.SetTitle(Resource.String.processMode);
            View dialogView = LayoutInflater.Inflate(Resource.Layout.ProcessModeDialog, null);

            RadioButton localSelect = (RadioButton)dialogView.FindViewById(Resource.Id.radioButtonLogger);
            RadioButton instrumentSelect = (RadioButton)dialogView.FindViewById(Resource.Id.radioButtonInstrument);
            if (StaticData.ReadingsProcessor.loggerProcessing)
            {
                localSelect.Checked = true;
            }
            else
            {
                instrumentSelect.Checked = true;
            }

            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.dialogDeleteYes, (s, e) =>
                {
                    if (localSelect.Checked)
                    {
                        StaticData.ReadingsProcessor.loggerProcessing = true;
                    }
                    else
                    {
                        StaticData.ReadingsProcessor.loggerProcessing = false;
                    }
                });
            ab.Show();
        }

        /// <summary>
        /// Switches the processor between continuous logging and on-release logging. The chosen
        /// mode survives clearing data and loading files, because those paths copy LoggingMode into
        /// the new processor.
        /// </summary>
        private void ShowTriggerModeDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.trigger_button_norm_small);
            ab.SetTitle(Resource.String.ConnectMessageDataMode);
            View dialogView = LayoutInflater.Inflate(Resource.Layout.TriggerModeDialog, null);

            RadioButton contSelect = (RadioButton)dialogView.FindViewById(Resource.Id.radioButton1);
            RadioButton atReleaseSelect = (RadioButton)dialogView.FindViewById(Resource.Id.radioButton2);
            if (StaticData.ReadingsProcessor.LoggingMode == TemperatureDataXml.loggingModes.Continuous)
            {
                contSelect.Checked = true;
            }
            else
            {
                atReleaseSelect.Checked = true;
            }

            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.dialogDeleteYes, (s, e) =>
            {
                if (contSelect.Checked)
                {
                    StaticData.ReadingsProcessor.LoggingMode = TemperatureDataXml.loggingModes.Continuous;
                }
                else
                {
                    StaticData.ReadingsProcessor.LoggingMode = TemperatureDataXml.loggingModes.OnRelease;
                }
            });
            ab.Show();
        }


        /// <summary>
        /// The result array order is Instant, Min, Max, Avg. This is not the order in which the
        /// checkboxes are first set, so the pairing of index and series must match the
        /// SetSeriesVisability calls below. If every series is unchecked, Instant is turned back on
        /// so the graph always shows something. Time mode is applied whatever the series choice.
        /// </summary>
        private void ShowChartSettingsDialog()
        {
            View dialogView = LayoutInflater.Inflate(Resource.Layout.ChartSettingsDialog, null);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Rdg)).Checked = _graph.GetSeriesVisability(GraphView.SeriesTypes.Instant);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Avg)).Checked = _graph.GetSeriesVisability(GraphView.SeriesTypes.Avg);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Max)).Checked = _graph.GetSeriesVisability(GraphView.SeriesTypes.Max);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Min)).Checked = _graph.GetSeriesVisability(GraphView.SeriesTypes.Min);
            ((CheckBox)dialogView.FindViewById(Resource.Id.Time)).Checked = _graph.TimeMode;


            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.actionbar_sliders_icon);
            ab.SetTitle(Resource.String.menu_graph_settings);
            ab.SetMessage(Resource.String.SeriesLable);
            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                bool[] r = new bool[4];
                r[0] = ((CheckBox)dialogView.FindViewById(Resource.Id.Rdg)).Checked;
                r[1] = ((CheckBox)dialogView.FindViewById(Resource.Id.Min)).Checked;
                r[2] = ((CheckBox)dialogView.FindViewById(Resource.Id.Max)).Checked;
                r[3] = ((CheckBox)dialogView.FindViewById(Resource.Id.Avg)).Checked;
                _graph.TimeMode = ((CheckBox)dialogView.FindViewById(Resource.Id.Time)).Checked;

                int CheckCount = 0;
                for (int i = 0; i < r.Length; i++)
                {
                    if (r[i])
                    {
                        CheckCount++;
                    }
                }
                if (CheckCount == 0)
                {
                    r[0] = true;
                }

                _graph.SetSeriesVisability(GraphView.SeriesTypes.Instant, r[0]);
                _graph.SetSeriesVisability(GraphView.SeriesTypes.Min, r[1]);
                _graph.SetSeriesVisability(GraphView.SeriesTypes.Max, r[2]);
                _graph.SetSeriesVisability(GraphView.SeriesTypes.Avg, r[3]);
            });

            ab.Show();
        }

        /// <summary>
        /// Opened by ten taps on the about dialog's image. The four buttons set direction codes 0
        /// up, 1 right, 2 down and 3 left. The title text is built from the bytes in mesB read as
        /// ASCII. The dialog cannot be cancelled, so OK is the only way out and always stops the
        /// view, which is started only after the dialog is shown.
        /// </summary>
        private void ShowExtraDialog()
        {
            View dialogView = LayoutInflater.Inflate(Resource.Layout.ExtraDialog, null);

            infoView dotView = new infoView(this);
            ((RelativeLayout)dialogView.FindViewById(Resource.Id.holder)).AddView(dotView);
            ((ImageButton)dialogView.FindViewById(Resource.Id.up)).Touch += (s, e) => { dotView.SetDir(0); };
            ((ImageButton)dialogView.FindViewById(Resource.Id.left)).Touch += (s, e) => { dotView.SetDir(3); };
            ((ImageButton)dialogView.FindViewById(Resource.Id.right)).Touch += (s, e) => { dotView.SetDir(1); };
            ((ImageButton)dialogView.FindViewById(Resource.Id.down)).Touch += (s, e) => { dotView.SetDir(2); };

            byte[] mesB = new byte[]{0x57,0x72,0x69,0x74,0x74,0x65,0x6e,0x20,0x62,  
   0x79,0x20,0x4a,0x61,0x6e,0x65,0x20,0x44,0x6f,  
   0x65};


            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.menu_about);
            string mes = UTF8Encoding.ASCII.GetString(mesB);
            ab.SetTitle(mes);
            ab.SetView(dialogView);
            ab.SetCancelable(false);
            ab.SetPositiveButton(Resource.String.ok, (s, e) => { dotView.Stop(); });

            ab.Show();
            dotView.Start();
        }

        /// <summary>
        /// Collects app and instrument details. Instrument data appears only when connected, and
        /// the calibration date only for devices that accept commands. The update button appears
        /// only when a check-only update query found one and self-update is enabled.
        /// GooglePlayBuild hides the update-message checkbox and the licence button. OK stores the
        /// checkbox into DisableUpdateMessage; a hidden checkbox keeps its starting value, so the
        /// setting does not change.
        /// </summary>
        private void ShowAboutDialog()
        {
            View dialogView = LayoutInflater.Inflate(Resource.Layout.AboutDialog, null);

            // app version
            string appVersion = Resources.GetString(Resource.String.label_android_v ) + PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            ((TextView)dialogView.FindViewById(Resource.Id.textViewVersion)).Text = appVersion;

            // copyright text
            ((TextView)dialogView.FindViewById(Resource.Id.textViewCopyright)).Text = Resources.GetString(Resource.String.menu_copyright);

            // update click
            CheckBox disableMessageCheck = (CheckBox)dialogView.FindViewById(Resource.Id.updateMessageCheck);
            if (StaticData.GooglePlayBuild)
            {
                disableMessageCheck.Visibility = ViewStates.Gone;
            }
            disableMessageCheck.Checked = StaticData.DisableUpdateMessage;


            // cyclops version
            if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
            {
                ((TextView)dialogView.FindViewById(Resource.Id.textViewCVersion)).Text = Resources.GetString(Resource.String.label_android_v) + StaticData.ActiveCyclops.VersionString;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewCyclopsName)).Text = StaticData.ActiveCyclops.CyclopsName;
                ((TextView)dialogView.FindViewById(Resource.Id.textViewCyclopsTypeValue)).Text = StaticData.ActiveCyclops.CyclopsType.ToString();
                if (StaticData.ActiveCyclops.SupportsCommands)
                {
                    ((TextView)dialogView.FindViewById(Resource.Id.textViewCalDate)).Text = Resources.GetString(Resource.String.dialogCalibrationDate) + StaticData.ActiveCyclops.CalDateString;
                }
                else
                {
                    ((TextView)dialogView.FindViewById(Resource.Id.textViewCalDate)).Visibility = ViewStates.Gone;
                }
            }
            else
            {
                ((LinearLayout)dialogView.FindViewById(Resource.Id.layoutInstrumentData)).Visibility = ViewStates.Gone;
            }

            if (_updateAvailable && StaticData.SelfUpdate)
            {
                ((Button)dialogView.FindViewById(Resource.Id.buttonUpdate)).Visibility = ViewStates.Visible;
                ((Button)dialogView.FindViewById(Resource.Id.buttonUpdate)).Click += (s, e) =>
                {
                    Intent updateIntent = new Intent(this, typeof(ActivityWebUpdater));
                    StartActivityForResult(updateIntent, (int)intentCode.WebUpdate);
                };
            }
            else
            {
                ((Button)dialogView.FindViewById(Resource.Id.buttonUpdate)).Visibility = ViewStates.Gone;
                if (!StaticData.SelfUpdate)
                {
                    disableMessageCheck.Visibility = ViewStates.Gone;
                }
            }



            AlertDialog.Builder ab = new AlertDialog.Builder(this);
            ab.SetIcon(Resource.Drawable.menu_about);
            ab.SetTitle(Resource.String.menuAbout);
            ab.SetView(dialogView);
            // The tap counter is local to this dialog instance, so every newly opened about dialog
            // starts again from zero.
            int ClickCount = 0;
            ((ImageButton)dialogView.FindViewById(Resource.Id.tempClick)).Click += (s, e) =>
                {
                    ClickCount = ClickCount + 1;
                    if (ClickCount == 10)
                    {
                        ClickCount = 0;
                        ShowExtraDialog();
                    }
                };
            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
                {
                    StaticData.DisableUpdateMessage = disableMessageCheck.Checked;
                }
            );
            if (!StaticData.GooglePlayBuild)
            {
                ab.SetNegativeButton(Resource.String.label_licence_activation, (s, w) =>
                    {
                        Intent activationIntent = new Intent(this, typeof(LicenseActivation));
                        activationIntent.PutExtra("extraShowDialog", true);
                        StartActivityForResult(activationIntent, (int)intentCode.ActivationCheck);
                    }
                );
            }
            ab.SetNeutralButton(Resource.String.label_help, (s, e) =>
                {
                    ShowHelpBrowserDialog();
                }
            );
            ab.Show();
        }

        /// <summary>
        /// The picker shows the 111 labels 0.10 to 1.20 in 0.01 steps at indexes 0 to 110. The
        /// current emissivity maps to an index as round((value - EmissMin) * 100); for example 0.95
        /// with EmissMin 0.10 gives 85, shown as 0.95. OK sends EmissMin + index / 100 back with
        /// the window settings unchanged, so the labels match the value sent only when EmissMin
        /// equals the first label. The negative button closes without changes.
        /// </summary>
        private void ShowEmissSelectDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);

            View dialogView = LayoutInflater.Inflate(Resource.Layout.EmisSelectDialog, null);
            NumberPicker np = (NumberPicker)dialogView.FindViewById(Resource.Id.numberPicker);

            List<string> vals = new List<string>();
            for (int i = 10; i <= 120; i++)
            {
                vals.Add((i / 100.0).ToString("F2"));
            }

            np.MinValue = 0;
            np.MaxValue = vals.Count - 1;

            np.SetDisplayedValues(vals.ToArray<string>());
            np.WrapSelectorWheel = false;
            np.Value = (int)Math.Round((StaticData.ActiveCyclops.Emissivity - CyclopsDevice.EmissMin) * 100);

            ab.SetPositiveButton(Resource.String.ok, (s, e) =>
            {
                StaticData.ActiveCyclops.SetEmissAndWindow((CyclopsDevice.EmissMin + ((double)np.Value) / 100), StaticData.ActiveCyclops.WindowComp, StaticData.ActiveCyclops.WindowCompEnabled);
            });
            ab.SetNegativeButton(Resource.String.ok, (s, e) => { return; });
            ab.SetTitle(Resource.String.emissivity_menu);
            ab.SetView(dialogView);

            ab.Show();
        }

        /// <summary>
        /// Loads the bundled help pages from the app assets. The folder comes from a string
        /// resource, so each translation can point at its own help. Back steps through the web view
        /// history when there is any, and home reloads the introduction page.
        /// </summary>
        private void ShowHelpBrowserDialog()
        {
            AlertDialog.Builder ab = new AlertDialog.Builder(this);

            View dialogView = LayoutInflater.Inflate(Resource.Layout.InBuildWebView, null);
            WebView webView = (WebView)dialogView.FindViewById(Resource.Id.inBuildWebView);
            string homeURL = @"file:///android_asset/WebHelp-" + Resources.GetString(Resource.String.labelHelpFolder) + @"/Introduction.htm";
            webView.LoadUrl(homeURL);

            ((ImageButton)dialogView.FindViewById(Resource.Id.backBtn)).Click += (s, e) =>
                {
                    if (webView.CanGoBack())
                    {
                        webView.GoBack();
                    }
                };
            ((ImageButton)dialogView.FindViewById(Resource.Id.homeBtn)).Click += (s, e) =>
                {
                    webView.LoadUrl(homeURL);
                };


            ab.SetView(dialogView);
            ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
            ab.Show();
        }

        /// <summary>
        /// Returns at once when GPS is already in the requested state. Otherwise it records the new
        /// state, resets validity until a good fix arrives, and registers or removes the listener
        /// with the GPS provider (500 ms minimum interval, no minimum distance).
        /// </summary>
        private void RunGps(bool GpsEnabled)
        {
            if (GpsEnabled == StaticData.GPSActive) return;

            StaticData.GPSActive = GpsEnabled;
            StaticData.GPSValid = false; //default to false
            if (StaticData.GPSActive)
            {
                _locationManager.RequestLocationUpdates(Android.Locations.LocationManager.GpsProvider, 500, 0, _locationListner);
            }
            else
            {
                _locationManager.RemoveUpdates(_locationListner);
            }
            UpdateLocationStatusText();
        }


        /// <summary>
        /// Pushes the current display unit to the table adapter and the processor, then redraws the
        /// summary and the graph. It ends with a generation-0 garbage collection.
        /// </summary>
        private void UpdateStoredTemperatureUnits()
        {
            _gridAdapter.ViewInUnits = StaticData.DisplayTUnit;
            StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
            RedrawUI();
            _graph.Refresh();
            System.GC.Collect(0);
        }

        /// <summary>
        /// Refreshes the summary values, column headers and model label from shared state. The work
        /// runs on the UI thread, so the method can be called from device and timer threads. The
        /// unit suffix is built first and captured by the closure.
        /// </summary>
        private void RedrawUI()
        {
            string tempUnit = "°" + StaticData.DisplayTUnit.ToString();

            RunOnUiThread(() =>
            {


                TextView textView;
                // The lightweight view shows only the last raw device value, converted from the
                // device's current unit, with an icon for its measurement type. A type not handled
                // by the switch leaves the previous text in place.
                if (_lightweightView && _lightweightViewAvailable)
                {
                    textView = FindViewById<TextView>(Resource.Id.lightViewTemperatureLabel);
                    ImageView lightViewIcon = FindViewById<ImageView>(Resource.Id.lightViewModeImageView);
                    double lastReading = TemperatureUnits.Convert(_lastReading, StaticData.ActiveCyclops.TemperatureUnit, StaticData.DisplayTUnit);

                    switch (_lastMeasurementType)
                    {
                        case CyclopsDevice.MeasurementTypes.Instant:
                            lightViewIcon.SetImageResource(Resource.Drawable.reading_rdy);
                            textView.Text = lastReading.ToString("F1") + tempUnit;
                            break;
                        case CyclopsDevice.MeasurementTypes.Statistic:
                            lightViewIcon.SetImageResource(Resource.Drawable.readingstats_ico);
                            textView.Text = lastReading.ToString("F1") + tempUnit;
                            break;
                        case CyclopsDevice.MeasurementTypes.Average:
                            lightViewIcon.SetImageResource(Resource.Drawable.avg_grnd);
                            textView.Text = lastReading.ToString("F1") + tempUnit;
                            break;
                        case CyclopsDevice.MeasurementTypes.Peak:
                            lightViewIcon.SetImageResource(Resource.Drawable.melt_point_ico);
                            textView.Text = lastReading.ToString("F1") + tempUnit;
                            break;
                        case CyclopsDevice.MeasurementTypes.Valley:
                            lightViewIcon.SetImageResource(Resource.Drawable.zero_line_ico);
                            textView.Text = lastReading.ToString("F1") + tempUnit;
                            break;
                    }
                }
                else
                {
                    textView = FindViewById<TextView>(Resource.Id.textViewRdgValue);
                    // Each of the four values shows N/A until the processor has that statistic.
                    // When the device is over or under range, all four show the OverRange text
                    // instead.
                    if (!StaticData.ActiveCyclops.OverRange && !StaticData.ActiveCyclops.UnderRange)
                    {
                        if (!StaticData.ReadingsProcessor.HasInstantReading) textView.Text = "N/A";
                        else textView.Text = StaticData.ReadingsProcessor.ReadingInstant.ToString("F1") + tempUnit;
                    }
                    else
                    {
                        textView.Text = Resources.GetString(Resource.String.OverRange);
                    }
                    textView = FindViewById<TextView>(Resource.Id.textViewMaxValue);
                    if (!StaticData.ActiveCyclops.OverRange && !StaticData.ActiveCyclops.UnderRange)
                    {
                        if (!StaticData.ReadingsProcessor.HasMaxReading) textView.Text = "N/A";
                        else textView.Text = StaticData.ReadingsProcessor.ReadingMax.ToString("F1") + tempUnit;
                    }
                    else
                    {
                        textView.Text = Resources.GetString(Resource.String.OverRange);
                    }
                    textView = FindViewById<TextView>(Resource.Id.textViewMinValue);
                    if (!StaticData.ActiveCyclops.OverRange && !StaticData.ActiveCyclops.UnderRange)
                    {
                        if (!StaticData.ReadingsProcessor.HasMinReading) textView.Text = "N/A";
                        else textView.Text = StaticData.ReadingsProcessor.ReadingMin.ToString("F1") + tempUnit;
                    }
                    else
                    {
                        textView.Text = Resources.GetString(Resource.String.OverRange);
                    }
                    textView = FindViewById<TextView>(Resource.Id.textViewAverageValue);
                    if (!StaticData.ActiveCyclops.OverRange && !StaticData.ActiveCyclops.UnderRange)
                    {
                        if (!StaticData.ReadingsProcessor.HasAvgReading) textView.Text = "N/A";
                        else textView.Text = StaticData.ReadingsProcessor.ReadingAverage.ToString("F1") + tempUnit;
                    }
                    else
                    {
                        textView.Text = Resources.GetString(Resource.String.OverRange);
                    }
                }

                // Runs once per settings change or new layout, then clears the flag, so ordinary
                // redraws do not re-touch every header.
                if (_columnSettingsChanged)
                {
                    _columnSettingsChanged = false;
                    FindViewById(Resource.Id.readingsHeaderInstant).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Instant) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderEmiss).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Emissivity) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderRoute1).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Location) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderMax).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Max) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderAvg).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Average) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderMin).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Min) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderNotes).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Notes) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderTime).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.DateTime) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderWindow).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Window) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    FindViewById(Resource.Id.readingsHeaderBK).Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Background) == 0) ? ViewStates.Gone : ViewStates.Visible;
                    _gridAdapter.SetVisibility(_displayedColumns);
                    _gridAdapter.NotifyDataSetChanged();

                }


                // A live session labels the model with the connected device type. File mode uses
                // the type stored in the last reading of the loaded list. Unknown or empty falls
                // back to the default label.
                if (!_fileMode)
                {
                    textView = FindViewById<TextView>(Resource.Id.textViewModelId);
                    if (StaticData.ActiveCyclops.CyclopsType == CyclopsDevice.CyclopsTypes.Unknown)
                    {
                        textView.SetText(Resource.String.serialdefault);
                    }
                    else
                    {
                        textView.Text = StaticData.ActiveCyclops.CyclopsType.ToString();
                    }
                }
                else
                {
                    textView = FindViewById<TextView>(Resource.Id.textViewModelId);
                    if (StaticData.ReadingsList.Count > 0)
                    {
                        textView = FindViewById<TextView>(Resource.Id.textViewModelId);
                        CyclopsDevice.CyclopsTypes type = StaticData.ReadingsList[StaticData.ReadingsList.Count - 1].CyclopsType;
                        if (type == CyclopsDevice.CyclopsTypes.Unknown)
                        {
                            textView.SetText(Resource.String.serialdefault);
                        }
                        else
                        {
                            textView.Text = type.ToString();
                        }
                    }
                    else
                    {
                        textView.SetText(Resource.String.serialdefault);
                    }
                    // File mode refreshes the status line from here. There is no loop, because the
                    // file-mode branch of HandleOnConnectionStateChange does not call RedrawUI.
                    HandleOnConnectionStateChange();
                }
                    
            });
        }


        /// <summary>
        /// Device reading event, possibly on a non-UI thread. The raw values are stored first for
        /// the lightweight view, and the rest runs on the UI thread. If AddReading throws, all
        /// state goes back to defaults, an error dialog appears, and the reading is tried once
        /// more. If that also throws, the settings file is deleted and the reading is dropped. On
        /// success, the unit follows the instrument if needed, the mode icon is updated and the
        /// screen is redrawn.
        /// </summary>
        private void HandleNewData(double Reading, CyclopsDevice.MeasurementTypes Measurment, CyclopsDevice.DataModes DataMode)
        {
            _lastDataMode = DataMode;
            _lastMeasurementType = Measurment;
            _lastReading = Reading;

            RunOnUiThread(() =>
            {
                bool tryingAgain = false;
                try
                {
                    StaticData.ReadingsProcessor.AddReading(Reading, Measurment, DataMode, StaticData.ActiveCyclops);

                }
                catch
                {

                StaticData.ReadingsProcessor = new TemperatureData();
                StaticData.ReadingsProcessor.SetTemperatureUnits(TemperatureUnits.UnitTypes.C);
                tryingAgain = true;

                StaticData.ApplicationContext = ApplicationContext;


                StaticData.ReadingsList = new ObservableCollection<TemperatureReading>();


                _updateClick = 0;
                StaticData.ReadingsList.Clear();
                TemperatureDataXml.loggingModes lm = StaticData.ReadingsProcessor.LoggingMode;
                StaticData.ReadingsProcessor = new TemperatureData();
                StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
                StaticData.ReadingsProcessor.LoggingMode = lm;

                SavedSettings savedSettings = new SavedSettings();


                StaticData.CurrentActivation = new ActivationData();
                StaticData.CurrentActivation.LastTrialDialog = DateTime.MinValue;
                StaticData.DisplayTUnit = TemperatureUnits.UnitTypes.C;
                StaticData.DisableUpdateMessage = true;
                _useInstrumentUnits = true;
                _fileMode = false;
                _offlineFile = "";

                RedrawUI();


                // This return leaves the whole UI-thread lambda, so with no active device neither
                // the error dialog nor the retry runs.
                if (StaticData.ActiveCyclops == null) return;
       
  
                AlertDialog.Builder ab = new AlertDialog.Builder(this);
                ab.SetIcon(Resource.Drawable.TemperatureIcon1);
                ab.SetTitle(Resource.String.titleError);
                ab.SetMessage("Error");
                ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                ab.Show();


                }

                if (tryingAgain)
                {
                    try
                    {

                        StaticData.ReadingsProcessor.AddReading(Reading, Measurment, DataMode, StaticData.ActiveCyclops);
                    }
                    catch
                    {

                        // Deleting the settings file means the next start does not restore the
                        // state that led to this failure, and a delete error is ignored.
                        string path = SDExport.GetSDPath("cyclopslogger.settings");
                        try
                        {
                            File.Delete(path);
                        }
                        catch { }

                        return;
                    }
                }

            // In instrument-units mode a unit change on the device converts the stored data and
            // the display, so all values stay in one unit.
            if (_useInstrumentUnits && StaticData.ActiveCyclops.TemperatureUnit != StaticData.DisplayTUnit)
                {
                    StaticData.DisplayTUnit = StaticData.ActiveCyclops.TemperatureUnit;
                    UpdateStoredTemperatureUnits();
                }

                // meltmaster hack
                if (Measurment == CyclopsDevice.MeasurementTypes.Statistic)
                {
                    if (!_meltMasterIcon)
                    {
                        _meltMasterIcon = true;
                        ImageView collectionModeTypeView = FindViewById<ImageView>(Resource.Id.imageViewModeType);
                        collectionModeTypeView.SetImageResource(Resource.Drawable.readingstats_ico);
                        TextView textCollectionModelTextView = FindViewById<TextView>(Resource.Id.textCollectionMode);
                        textCollectionModelTextView.Text = this.Resources.GetString(Resource.String.readingStats);
                    }
                }
                else if (Measurment == CyclopsDevice.MeasurementTypes.Instant)
                {
                    if (_meltMasterIcon)
                    {
                        _meltMasterIcon = false;
                        ImageView collectionModeTypeView = FindViewById<ImageView>(Resource.Id.imageViewModeType);
                        collectionModeTypeView.SetImageResource(Resource.Drawable.reading_rdy);
                        TextView textCollectionModelTextView = FindViewById<TextView>(Resource.Id.textCollectionMode);
                        textCollectionModelTextView.Text = this.Resources.GetString(Resource.String.readingTrigger);
                    }
                }


                if (StaticData.GPSActive && StaticData.LastGPSLocation != null && StaticData.LastGPSLocation.Accuracy < 50 && StaticData.GPSValid)
                {
                    string gpsStr = StaticData.LastGPSLocation.Latitude.ToString("F6", StaticData.EnglishNumberCulture) + "," + StaticData.LastGPSLocation.Longitude.ToString("F6", StaticData.EnglishNumberCulture);
                }

                // Updates the summary values first, then tells the table that the list changed.
                RedrawUI();
                _gridAdapter.NotifyDataSetChanged();
            }
            );
        }

        /// <summary>
        /// Called from the device event on any thread and from UI code. In file mode it disconnects
        /// the device and shows the file name. Otherwise it builds "mode - state" text. A drop from
        /// Connecting counts as a failed connect and shows the failure dialog, while a drop after a
        /// real connection stops timed mode. Icons and the connecting spinner follow the new state.
        /// </summary>
        private void HandleOnConnectionStateChange()
        {
            TextView tv = FindViewById<TextView>(Resource.Id.textViewStatus);
            string text = "";
            if (_fileMode)
            {
                StaticData.ActiveCyclops.Disconnect();
                text = this.Resources.GetString(Resource.String.LoadDataTitle) + "  -  " + _offlineFile;
                RunOnUiThread(() =>
                {
                    if (_playButton != null)
                    {
                        _playButton.SetImageResource(Resource.Drawable.connect_file);
                    }
                    tv.Text = text;
                }
                );
            }
            else
            {
                if (StaticData.ActiveCyclops.TimedMode)
                {
                    text = this.Resources.GetString(Resource.String.TimedModeActive) + "  -  ";
                }
                else
                {
                    text = this.Resources.GetString(Resource.String.ManualModeActive) + "  -  ";
                }

                switch (StaticData.ActiveCyclops.ConnectionState)
                {
                    case CyclopsDevice.ConnectionStates.Connected:
                        text = text +  Resources.GetString(Resource.String.connected);
                        // A live connection always switches statistics processing to the logger
                        // side.
                        StaticData.ReadingsProcessor.loggerProcessing = true;

                        break;
                    case CyclopsDevice.ConnectionStates.Connecting:
                        text =text + Resources.GetString(Resource.String.titleConnecting);
                        break;
                    case CyclopsDevice.ConnectionStates.Disconnected:
                    case CyclopsDevice.ConnectionStates.Lost:
                        // Read before the posted lambda runs, and before _cyclopsConnectState is
                        // overwritten at the end of this method, so it reflects the state of the
                        // previous call.
                        bool connectFailed = _cyclopsConnectState == CyclopsDevice.ConnectionStates.Connecting;
                        RunOnUiThread(() =>
                        {
                            // Appended inside the first posted lambda. The later lambda that sets
                            // the status line shares the same captured text variable and is queued
                            // after this one, or both run inline when already on the UI thread, so
                            // the suffix reaches the label.
                            text = text + Resources.GetString(Resource.String.lost);

                            //hide stuff
                            ShowHideTrigger();

                            // stop timed mode
                            if (_connectionActive)
                            {
                                StopTimedMode();
                                _connectionActive = false;
                            }

                            // show fail dialog when connecting fail
                            if (connectFailed)
                            {
                                ShowConnectFailedDialog();
                            }
                        });



                        break;
                }

                if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
                {
                    _connectionActive = true;
                }

                RunOnUiThread(() =>
                {
                    RedrawUI(); // show cyclops data when true

                    tv.Text = text;

                    // The spinner shows only while Connecting. Any other state cancels it. The
                    // play icon becomes the disconnect icon while connecting or connected and the
                    // error icon when lost or disconnected.
                    if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connecting)
                    {
                        _progressDialogConnecting.Show();
                        if (_playButton != null)
                        {
                            _playButton.SetImageResource(Resource.Drawable.disconnect_btn_icon);
                        }
                    }
                    else
                    {
                        if (_progressDialogConnecting.IsShowing) _progressDialogConnecting.Cancel();
                    }
                    if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost || StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected)
                    {
                        if (_playButton != null)
                        {
                            _playButton.SetImageResource(Resource.Drawable.error_icon_1);
                        }
                    }
                    if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Connected)
                    {
                        if (_playButton != null)
                        {
                            _playButton.SetImageResource(Resource.Drawable.disconnect_btn_icon);
                        }
                    }
                }
                );
            }
            // For example, Connecting followed by Lost gives a failure dialog on the second call,
            // while Connected followed by Lost only stops timed mode.
            _cyclopsConnectState = StaticData.ActiveCyclops.ConnectionState;
        }

        /// <summary>
        /// Copies the current state into a new SavedSettings, readings included, and writes it to
        /// cyclopslogger.settings. It returns early before LaunchCallback has created the readings
        /// list. With async false the write runs on the calling thread and ends before the method
        /// returns, which is how OnStop and OnDestroy call it.
        /// </summary>
        private void SaveData(bool async)
        {
            if (StaticData.ReadingsList == null) return;
            Task saveTask = new Task(() =>
            {
                // save to persistent memory
                SavedSettings savedSettings = new SavedSettings();
                savedSettings.SavedActivation = StaticData.CurrentActivation;
                savedSettings.GpsOn = StaticData.GPSActive;
                savedSettings.DisplayUnit = StaticData.DisplayTUnit;
                savedSettings.ReadingData = StaticData.ReadingsProcessor;
                savedSettings.UseInstrumentUnits = _useInstrumentUnits;
                savedSettings.OfflineFileName = _offlineFile;
                savedSettings.OfflineMode = _fileMode;
                savedSettings.LightweightViewMode = _lightweightView;
                savedSettings.DisableUpdateMessages = StaticData.DisableUpdateMessage;
                savedSettings.TimedModeInterval = StaticData.ActiveCyclops.TimedModeInterval;
                savedSettings.displayedColumns = _displayedColumns;
                

                for (int i = 0; i < StaticData.ReadingsList.Count; i++)
                {
                    savedSettings.SavedReadings.Add(StaticData.ReadingsList[i]);
                }

                string settingsFilePath = SDExport.GetSDPath("cyclopslogger.settings");
                savedSettings.SaveToFile(settingsFilePath);
            });

            if (async) saveTask.Start();
            else saveTask.RunSynchronously();
        }

        // Activity Code


        protected override void OnStart()
        {
            // On the very first start, which comes before LaunchCallback, the adapter is still
            // null and no-Bluetooth is not yet known. In that case it returns right after
            // base.OnStart and skips the Bluetooth, storage and route steps. Later starts ask to
            // enable Bluetooth if it is off, with the answer coming back as BTEnableRequest, warn
            // on low storage and reload routes.
            base.OnStart();

            // settings bluetooth to enable
            if (_btAdapter == null && _noBluetooth == false) return;

            if (_noBluetooth == false && !_btAdapter.IsEnabled) {
                Intent enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult(enableIntent, (int)intentCode.BTEnableRequest);
            }

            //check SD storage space
            Android.OS.StatFs stat = new Android.OS.StatFs(Android.OS.Environment.ExternalStorageDirectory.Path);
            // Free space is available blocks times block size, in whole MiB. For example, 250,000
            // blocks of 4096 bytes is 1,024,000,000 bytes, or 976 MiB, which is then compared with
            // LowDiskWarningThreshold.
            long bytesAvailable = (long)stat.AvailableBlocks * (long)stat.BlockSize;
            long megAvailable = bytesAvailable / (1024*1024);
            Log.Debug("CyclopsLogger", "Space Available: " + megAvailable.ToString());
            if (megAvailable < StaticData.LowDiskWarningThreshold)
            {
                ShowLowDiskDialog();
            }

            //Load Routes
            LoadRouteData();       
            


        }

        /// <summary>
        /// Drops the trigger spinner. triggerBtn_Click builds a new one on its next use, and its
        /// completion callback checks for null.
        /// </summary>
        protected override void OnPause()
        {
            pausecount++;
            if (_triggerDialog != null)
            {
                _triggerDialog.Dispose();
                _triggerDialog = null;
            }

            base.OnPause();
        }

        /// <summary>
        /// Demo builds wipe readings on every resume. Once past startup, a background task checks
        /// whether the last licence check was under an hour ago, for example 0.5 h, and if so does
        /// nothing. Otherwise it waits slightly less than the splash period and starts the update
        /// check and the licence check. A last-check time in the future gives a negative value, so
        /// the checks run.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            restartcount++;

            if (StaticData.DEMO_MODE)
            {
                StaticData.ReadingsList.Clear();
                StaticData.ReadingsProcessor = new TemperatureData();
                StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
                RedrawUI();
            }

            Task WedUpdateTask = new Task(() =>
                {
                    if (!_onBoot)
                    {
                        double timeElapsed = (DateTime.Now.Subtract(StaticData.CurrentActivation.LastCheck)).TotalHours;
                        if (timeElapsed >0 && timeElapsed < 1)
                        {
                            return;
                        }
                        Thread.Sleep(SplashScreen.MinSplashPeriod - 200); //wait before showing dialogs

                        RunOnUiThread(() =>
                        {
                            _updateAvailable = false;
                            Intent updateIntent = new Intent(this, typeof(ActivityWebUpdater));
                            updateIntent.PutExtra("ExtaCheckOnly", true);
                            StartActivityForResult(updateIntent, (int)intentCode.WebUpdate);

                            Intent activationIntent = new Intent(this, typeof(LicenseActivation));
                            StartActivityForResult(activationIntent, (int)intentCode.ActivationCheck);
                        });
                    }
                }
                );
                WedUpdateTask.Start();
        }

        /// <summary>
        /// Stops timed mode and GPS and saves before detaching. The device events are detached so
        /// the shared StaticData device object no longer calls into this destroyed activity. The
        /// graph is disposed and the service unbound last.
        /// </summary>
        protected override void OnDestroy()
        {
            _connectionActive = false;

            StopTimedMode();
            SaveData(false);
            RunGps(false);

            StaticData.ActiveCyclops.NewTriggerReading -= HandleNewData;
            StaticData.ActiveCyclops.ConnectionChanged -= HandleOnConnectionStateChange;
            StaticData.ActiveCyclops.TimedModeFailed -= _device_TimedModeFailed;
            StaticData.ActiveCyclops.TypeChanged -= _device_TypeChanged;
            if (_graph != null) _graph.Dispose();
            UnbindService(_serviceConnection);
            base.OnDestroy();
        }

        /// <summary>
        /// During startup no save happens, so the settings file is not written before
        /// LaunchCallback has loaded it and the first licence result has cleared _onBoot.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (!_onBoot) SaveData(false);
        }



        /// <summary>
        /// Every result resets the clear-dialog tap counter. Each case matches an intentCode from
        /// the StartActivityForResult calls.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {

            base.OnActivityResult(requestCode, resultCode, data);
            _updateClick = 0;
            switch (requestCode)
            {
                case (int)intentCode.AskFilePermissions:
                    // Without all-files access the app cannot use its storage, so it shows the
                    // error and closes. A grant reruns LaunchCallback from a background task.
                    if (!Android.OS.Environment.IsExternalStorageManager)
                    {
                        ShowFileErrorDialog();
                        this.Finish();
                        return;
                    }
                    Task.Run(() => LaunchCallback(null));
                    break;
                case (int)intentCode.WebUpdate:
                    if (resultCode == Result.Ok)
                    {
                        // Only the check-only queries started at launch and on resume set the
                        // flag. When update messages are enabled they also show a toast. A manual
                        // updater run returns without these extras and changes nothing here.
                        bool checkOnly = data.GetBooleanExtra("ExtaCheckOnly", false);
                        bool updateReady = data.GetBooleanExtra("ExtraUpdateReady", false);
                        if (checkOnly && updateReady)
                        {
                            _updateAvailable = true;
                            if (!StaticData.DisableUpdateMessage)
                            {
                                RunOnUiThread(() =>
                                    {
                                        Toast.MakeText(this, Resources.GetString(Resource.String.msgUpdateAvailable), ToastLength.Long).Show();
                                    }
                                );
                            }
                        }
                    }   
                    break;
                case (int)intentCode.RouteList:
                    // The route list activity edits StaticData routes in memory, so they are
                    // written back to routes.xml whenever it returns.
                    SDExport.SaveRoutesToFile(SDExport.GetSDPath("routes.xml"));
                    break;
                case (int)intentCode.BackgroundCorrection:
                    ShowHideBackgroundBtn();
                    break;
                case (int)intentCode.ActivationCheck:
                    // A cancelled licence check closes the app. Otherwise the check time is
                    // recorded, which drives the one-hour limit in OnResume. On the first result
                    // after boot, with Bluetooth on and no connection, the device list opens by
                    // itself.
                    if (resultCode == Result.Canceled)
                    {
                        Finish();
                    }
                    else
                    {
                        StaticData.CurrentActivation.LastCheck = DateTime.Now;
                        if (_onBoot)
                        {
                            if (!_noBluetooth)
                            {
                                if (_btAdapter.IsEnabled)
                                {
                                    if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost || StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected)
                                    {
                                        // start device list activity
                                        Intent serverIntent = new Intent(this, typeof(DeviceList));
                                        StartActivityForResult(serverIntent, (int)intentCode.BTConnectRequest);
                                    }
                                }
                            }
                        }
                        _onBoot = false;
                    }
                    break;
                case (int)intentCode.BTEnableRequest:
                    // When the request to enable Bluetooth returns
                    if (resultCode == Result.Ok)
                    {
                        Toast.MakeText(this, "Bluetooth Enabled", ToastLength.Short).Show();
                        if (!_noBluetooth)
                        {
                            if (_btAdapter.IsEnabled)
                            {
                                if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost || StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected)
                                {
                                    // start device list activity
                                    Intent serverIntent = new Intent(this, typeof(DeviceList));
                                    StartActivityForResult(serverIntent, (int)intentCode.BTConnectRequest);
                                }
                            }
                        }
                    }
                    else
                    {
                        // User did not enable Bluetooth or an error occured
                        Finish();
                    }
                    break;
                case (int)intentCode.BTConnectRequest:
                    // When DeviceListActivity returns with a device to connect
                    if (resultCode == Result.Ok)
                    {
                        // The device list returns either a file to load or a Bluetooth address.
                        // Connect only starts the connection; progress comes back through the
                        // ConnectionChanged event into HandleOnConnectionStateChange.
                        bool FileMode = data.GetBooleanExtra("file_mode", false);
                        _fileMode = FileMode;
                        if (FileMode)
                        {
                            string fileName = data.GetStringExtra("file_name");
                            OpenFile(fileName);
                            ShowHideTrigger();
                        }
                        else
                        {
                            // Get the device MAC address
                            string address = data.GetStringExtra("device_address");

                            StaticData.ActiveCyclops.BluetoothAddress = address;
                            StaticData.ActiveCyclops.Connect();
                        }
                    }
                    break;
                case (int)intentCode.EditPointRequest: // edit point
                    if (resultCode == Result.Ok)
                    {
                        // An index of -1 means no reading was named, and the result is ignored. A
                        // byte payload longer than 1 is a serialized reading that replaces the one
                        // at that index. Anything shorter means delete.
                        int index = data.GetIntExtra("extraTempRdgIndex", -1);
                        if (index == -1) return;

                        byte[] binaryData = data.GetByteArrayExtra("extraTempRdgObj");
                        if (binaryData.Length > 1)
                        {
                            BinaryFormatter bf = new BinaryFormatter();
                            MemoryStream ms = new MemoryStream(binaryData);

                            TemperatureReading tr = (TemperatureReading)bf.Deserialize(ms);
                            ms.Close();
                            StaticData.ReadingsList[index] = tr;
                        }
                        else
                        {
                            // After a delete with logger processing on, the remaining readings are
                            // fed in list order into a fresh TemperatureData, and each gets the
                            // min, max and average it reports after that reading. The processor's
                            // active values are then set from those rolling results.
                            StaticData.ReadingsList.RemoveAt(index);
                            TemperatureData tempData = new TemperatureData();
                            int count = StaticData.ReadingsList.Count;
                            for (int i = 0; i < count; i++)
                            {
                                if (StaticData.ReadingsProcessor.loggerProcessing)
                                {
                                    TemperatureReading t = StaticData.ReadingsList[i];
                                    tempData.AddRolling(t.ReadingTemperature);
                                    t.MinTemperature = tempData.ReadingMin;
                                    t.MaxTemperature = tempData.ReadingMax;
                                    t.AverageTemperature = tempData.ReadingAverage;
                                }
                            }
                            StaticData.ReadingsProcessor.SetTemperatureUnits(TemperatureUnits.UnitTypes.C);
                            if (StaticData.ReadingsProcessor.loggerProcessing)
                            {
                                StaticData.ReadingsProcessor.UpdateActiveToRolling();
                            }
                            RedrawUI();
                        }

                        _gridAdapter.NotifyDataSetInvalidated();
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows a spinner and parses the XML on a background task. The processor is replaced off
        /// the UI thread, keeping the logging mode and display unit. The bound list is refilled on
        /// the UI thread. Any exception resets to an empty processor and list and shows a load
        /// error. _offlineFile changes only after a successful parse.
        /// </summary>
        private void OpenFile(string fileName)
        {

            ProgressDialog dialog = new ProgressDialog(this);
            dialog.SetTitle(Resource.String.SelDeviceAltItemFile);
            dialog.SetIcon(Resource.Drawable.connect_file);
            dialog.SetMessage(Resources.GetString(Resource.String.info1));
            dialog.SetProgressStyle(ProgressDialogStyle.Spinner);
            dialog.Show();

            Task.Run(() =>
                {
                    try
                    {
                        TemperatureDataXml data = TemperatureDataXml.LoadFromXml(fileName);
                        _offlineFile = System.IO.Path.GetFileName(fileName);
                        TemperatureReading[] readings = data.temperatureReadingsList.ToArray();

                        TemperatureDataXml.loggingModes lm = StaticData.ReadingsProcessor.LoggingMode;
                        StaticData.ReadingsProcessor = new TemperatureData(data);
                        StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
                        StaticData.ReadingsProcessor.LoggingMode = lm;
                        RunOnUiThread(() =>
                        {
                            // the list bound to the table changes on the UI thread only
                            StaticData.ReadingsList.Clear();
                            for (int i = 0; i < readings.Length; i++)
                            {
                                StaticData.ReadingsList.Add(readings[i]);
                            }
                            StaticData.ReadingsProcessor.RepointDataList();
                            RedrawUI();
                            dialog.Dismiss();
                            _gridAdapter.NotifyDataSetChanged();
                        });
                    }
                    catch
                    {
                        RunOnUiThread(() =>
                        {
                            TemperatureDataXml.loggingModes lm = StaticData.ReadingsProcessor.LoggingMode;
                            StaticData.ReadingsProcessor = new TemperatureData();
                            StaticData.ReadingsProcessor.SetTemperatureUnits(StaticData.DisplayTUnit);
                            StaticData.ReadingsProcessor.LoggingMode = lm;
                            StaticData.ReadingsList.Clear();
                            StaticData.ReadingsProcessor.RepointDataList();
                            RedrawUI();
                            dialog.Dismiss();
                            _gridAdapter.NotifyDataSetChanged();

                            AlertDialog.Builder ab = new AlertDialog.Builder(this);
                            ab.SetTitle(Resource.String.SelDeviceAltItemFile);
                            ab.SetIcon(Resource.Drawable.connect_file);
                            ab.SetMessage(Resource.String.errLoadingFile);
                            ab.SetPositiveButton(Resource.String.ok, (s, e) => { return; });
                            ab.Show();
                        }
                        );
                    }
                }
                );
        }

        /// <summary>
        /// Builds the GPS status text: disabled, invalid fix, or location followed by the matched
        /// location's name or off-site. The null check covers listener and timer callbacks that
        /// arrive before SetupViews has found the text view.
        /// </summary>
        private void UpdateLocationStatusText()
        {
            if (_txtViewGps == null) return;
            string statusStr = "";
            if (StaticData.GPSActive)
            {
                if (StaticData.GPSValid)
                {
                    statusStr += this.Resources.GetString(Resource.String.label_Location) + " ";
                    if (CyclopsLoggerAndroid.Resources.LocationManager.IsAtLocation)
                    {
                        statusStr += this.Resources.GetString(Resource.String.label_LocationAt) + " " + CyclopsLoggerAndroid.Resources.LocationManager.LocationList[CyclopsLoggerAndroid.Resources.LocationManager.CurrentLocation].Name;
                    }
                    else
                    {
                        statusStr += this.Resources.GetString(Resource.String.label_LocationOffsite);
                    }
                }else
                {
                    statusStr += this.Resources.GetString(Resource.String.GpsInvalid);
                }
            }
            else
            {
                statusStr += this.Resources.GetString(Resource.String.gpsDisabled);
            }
            _txtViewGps.Text = statusStr;
        }
    }
}
