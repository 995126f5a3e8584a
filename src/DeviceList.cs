/*
 * Lets the user pick either a nearby Cyclops over Bluetooth or a saved XML file, and returns that
 * choice to the calling activity through intent extras. StartDiscover checks the Bluetooth
 * permissions, clears the list and starts a scan that lasts at most 30 seconds. The Receiver then
 * adds each device found, and a one-second timer refreshes the list and ends the scan when time
 * runs out. EndDiscover stops the scan and restores the refresh icon and status text. The default
 * result is Canceled, and tapping a Cyclops or a file sets Ok with either the device address or
 * the file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Bluetooth;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using Timer = System.Timers.Timer;
using Android.Content.PM;

namespace CyclopsLoggerAndroid
{
    [Activity(Label = "DeviceList")]
    public class DeviceList : Activity
    {
        BluetoothAdapter _btAdapter;
        Receiver _receiver;
        /// <summary>
        /// StartDiscover checks every entry in this list, and if any one is denied the whole set is
        /// requested again.
        /// </summary>
        private readonly string[] BluetoothPermissionsList =
         {
            Android.Manifest.Permission.BluetoothScan,
            Android.Manifest.Permission.BluetoothConnect,
             Android.Manifest.Permission.Bluetooth,
             Android.Manifest.Permission.BluetoothAdmin
         };

        DeviceListAdapter _btDeviceAdapter;
        Timer dotTimer;
        DateTime _scanTimeout;

        /// <summary>
        /// The Receiver takes this lock while adding devices. Each OnCreate replaces it, since the
        /// field is static.
        /// </summary>
        private static object lockobj;

        /// <summary>
        /// Marks that a scan started here is still running, so the discovery-finished broadcast
        /// ends it only once.
        /// </summary>
        bool _inScan;
        public bool InScan { get { return _inScan; } }

        IMenuItem _refreshIcon;

        WaitView _waitSpin;
        View _waitContainer;

        /// <summary>
        /// These extra keys are read back by whichever activity started this one for a result.
        /// </summary>
        internal const string EXTRA_STRING_DEVICE_ADDRESS = "device_address";
        internal const string EXTRA_STRING_FILE_NAME = "file_name";
        internal const string EXTRA_BOOL_FILE_MODE = "file_mode";

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            
            // The window feature must be requested before SetContentView.
            RequestWindowFeature(WindowFeatures.ActionBar);
            ActionBar.SetDisplayUseLogoEnabled(false);
            ActionBar.Title = Resources.GetString(Resource.String.activityDeviceList_title);
            ActionBar.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.actionbarbackground));

            SetContentView(Resource.Layout.DeviceList);
            
            // Set a cancel result for back butoon
            SetResult(Result.Canceled);

            // DefaultAdapter can be null on hardware without Bluetooth. StartDiscover, the timer
            // and EndDiscover check for that before using it.
            _btDeviceAdapter = new DeviceListAdapter(this);
            _btAdapter = BluetoothAdapter.DefaultAdapter;

            // Wire up list control - selecting a device
            ListView lv = FindViewById<ListView>(Resource.Id.deviceListView);
            lv.Adapter = _btDeviceAdapter;
            lv.ItemClick += DeviceListClick;

            lockobj = new object();
            _receiver = new Receiver(this);

            // One receiver is registered for two actions, and the single UnregisterReceiver in
            // OnDestroy removes both.
            IntentFilter intent = new IntentFilter(BluetoothDevice.ActionFound);
            RegisterReceiver(_receiver, intent);

            intent = new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished);
            RegisterReceiver(_receiver, intent);

            // Wire up rescan button
            Button btnScan = FindViewById<Button>(Resource.Id.btnScan);
            btnScan.Click += (sender, e) =>
            {
                StartDiscover();
            };

            _inScan = false;

            // Elapsed fires on a worker thread, so list refreshes are marshalled to the UI thread.
            // The timer only starts in StartDiscover.
            dotTimer = new Timer();
            dotTimer.Interval = 1000;
            dotTimer.Elapsed += (sender, e) =>
            {
                if ((_btAdapter != null) && (_btAdapter.IsDiscovering))
                {
                    RunOnUiThread(_btDeviceAdapter.NotifyDataSetChanged);

                    // The scan ends on the first tick after _scanTimeout has passed.
                    if (DateTime.Compare(_scanTimeout, DateTime.Now) < 0)
                        EndDiscover();
                }
            };

            // Start in file mode if we need to
            if(Intent.GetBooleanExtra(EXTRA_BOOL_FILE_MODE,false))
                FileOpenDialog();
           

            _waitSpin = new WaitView(this);
            LinearLayout ll = (LinearLayout)FindViewById(Resource.Id.WaitContainer);
            _waitSpin.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            ll.AddView(_waitSpin);
            _waitContainer = ll;
        }

        /// <summary>
        /// Only entries whose names mark them as a Cyclops respond to a tap. Discovery is cancelled
        /// before returning, since it would otherwise keep running after the activity finishes.
        /// </summary>
        void DeviceListClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (_btDeviceAdapter.DeviceList.Count == 0)
                return;

            if (_btDeviceAdapter.IsDeviceCyclops(e.Position))
            {
                _btAdapter.CancelDiscovery();

                Intent intent = new Intent();
                string address = _btDeviceAdapter.DeviceList[e.Position].Address;
                intent.PutExtra(EXTRA_STRING_DEVICE_ADDRESS, address);
                intent.PutExtra(EXTRA_BOOL_FILE_MODE, false);
                SetResult(Result.Ok, intent);
                Finish();
            }

            
        }


        /// <summary>
        /// The first scan starts here rather than in OnCreate because StartDiscover hides
        /// _refreshIcon, which only exists once the menu is inflated.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            
            MenuInflater.Inflate(Resource.Layout.DeviceListMenu, menu);
            _refreshIcon = menu.FindItem(Resource.Id.action_bt_refresh);
            StartDiscover();
            return true;
            
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_bt_refresh)
            {
                StartDiscover();
                return true;
            }
            if(item.ItemId == Resource.Id.action_file)
            {
                FileOpenDialog();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Offers every XML export except files whose names contain "routes.xml", matched
        /// case-insensitively. The list and paths stay parallel, so with a.xml, Routes.xml and
        /// b.xml, choice 1 gives b.xml's full path.
        /// </summary>
        private void FileOpenDialog()
        {
            
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetTitle(Resource.String.activityDeviceList_searchXML_title);
            builder.SetIcon(Resource.Drawable.fileopenwhite);


            string[] xmlFiles = SDExport.GetXmlFileNames();
            int filesCount = xmlFiles.Length;
            List<string> list = new List<string>();
            List<string> paths = new List<string>();

            for (int i = 0; i != filesCount; i++)
            {
                // Ignore route plans
                if (!xmlFiles[i].ToLower().Contains("routes.xml"))
                {
                    list.Add(Path.GetFileName(xmlFiles[i]));
                    paths.Add(xmlFiles[i]);
                }
            }

            builder.SetItems(list.ToArray(), (s, e) =>
            {
                // The scan is stopped before the file result is returned.
                EndDiscover();
                Intent intent = new Intent();
                intent.PutExtra(EXTRA_STRING_FILE_NAME, paths[e.Which]);
                intent.PutExtra(EXTRA_BOOL_FILE_MODE, true);
                SetResult(Result.Ok, intent);
                Finish();
            });

            // Cancel only closes the dialog, so the device list stays open.
            builder.SetNegativeButton(Resource.String.cancel, (s, e) =>
            {
                return;
            });

            builder.Show();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_btAdapter != null)
                _btAdapter.CancelDiscovery();

            UnregisterReceiver(_receiver);

            if (dotTimer != null)
            {
                dotTimer.Stop();
                dotTimer.Dispose();
                dotTimer = null;
            }
        }


        private void RequestBluetoothPermissions()
        {
            // The request code is not checked when the result comes back.
            RequestPermissions(BluetoothPermissionsList, 5);
        }



        /// <summary>
        /// Any single denial finishes the activity with the Canceled result set in OnCreate. If all
        /// are granted, or if grantResults is empty, StartDiscover runs again and re-checks each
        /// permission.
        /// </summary>
        public override void OnRequestPermissionsResult( int requestCode,  string[] permissions,  [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            foreach (var result in grantResults)
            {
                if (result == Permission.Denied)
                {
                    Finish();
                    return;
                }
            }

            StartDiscover();
        }




        /// <summary>
        /// If the adapter is already discovering, only the spinner and icon change. The list, the
        /// timeout and the timer are then left as they are.
        /// </summary>
        void StartDiscover()
        {
            if (_btAdapter == null)
                return;

            foreach (string permission in BluetoothPermissionsList)
            {
                if (ApplicationContext.CheckSelfPermission(permission) == Permission.Denied)
                {
                    RequestBluetoothPermissions();
                    return;

                }

            }

            _waitSpin.Visibility = ViewStates.Visible;
            _waitContainer.Visibility = ViewStates.Visible;

            _refreshIcon.SetVisible(false);

            if (!_btAdapter.IsDiscovering)
            {
                _btDeviceAdapter.DeviceList.Clear();
                _btDeviceAdapter.NotifyDataSetChanged();
               
                _inScan = true;
                _btAdapter.StartDiscovery();
                SetStatusText("Scanning...");
                // This deadline is what the timer checks, so a scan that the system has not
                // finished is cancelled after 30 seconds.
                _scanTimeout = DateTime.Now.AddSeconds(30);
                
                dotTimer.Start();
                

            }
        }

        /// <summary>
        /// Can be called from the timer thread, the Receiver or the file dialog, so the view
        /// changes go through RunOnUiThread.
        /// </summary>
        void EndDiscover()
        {
            if (_btAdapter != null)
                _btAdapter.CancelDiscovery();
            RunOnUiThread(() =>
            {
                _waitSpin.Visibility = ViewStates.Invisible;
                _waitContainer.Visibility = ViewStates.Invisible;
                _refreshIcon.SetVisible(true);
            });
            _inScan = false;
            dotTimer.Stop();
            SetStatusText("Devices Found:");
        }


        /// <summary>
        /// The label is looked up on the calling thread, and only the text assignment is posted to
        /// the UI thread.
        /// </summary>
        void SetStatusText(string Text)
        {
            TextView lbl = FindViewById<TextView>(Resource.Id.lblScanStatus);
            RunOnUiThread(() =>
            {
                lbl.Text = Text;
            });

        }



        /// <summary>
        /// Each ActionFound broadcast appends a device, so a device reported twice shows up twice.
        /// </summary>
        public class Receiver : BroadcastReceiver
        {
            DeviceList _host;

            public Receiver(DeviceList host) : base()
            {
                _host = host;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;

                if (action == BluetoothDevice.ActionFound)
                {
                    BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    lock (DeviceList.lockobj)
                    {
                        _host._btDeviceAdapter.DeviceList.Add(device);
                    }
                    _host._btDeviceAdapter.NotifyDataSetChanged();
                }

                // The InScan check keeps a finish broadcast that arrives after the scan has
                // already ended from running the UI reset again.
                if ((action == BluetoothAdapter.ActionDiscoveryFinished))
                {
                    if (_host.InScan)
                        _host.EndDiscover();
                }
            }
        }
    }
}
