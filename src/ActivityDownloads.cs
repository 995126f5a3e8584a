/*
 * Downloads stored readings from the shared instrument object StaticData.ActiveCyclops in one of
 * three modes, chosen by an intent extra: route slots only, logged data only, or all (routes, then
 * data). The device's NewDownloadedReading, DownloadComplete and ConnectionChanged events drive
 * the work; they are subscribed in OnCreate and removed in OnDestroy. Route mode walks the slots
 * through RouteDownloader, and each completion saves that route's XML file before moving on to the
 * next slot. Data mode uses a polled download: it asks for the memory size, then requests one slot
 * at a time, with a retry limit, from the completion handler. All mode keeps a single
 * TemperatureData across the route and data phases, saves it to one file, and can erase the
 * instrument afterwards. Counters and the data object are shared between background tasks, event
 * handlers and UI-thread callbacks.
 */
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.IO;
using Android.Graphics;
using Android.Util;
using Android.Bluetooth;
using Java.Util;

using System.Net.Sockets;
using System.Net.NetworkInformation;
using Android.Content.PM;
using Android.Graphics.Drawables;
using System.Timers;
using Android.Content.Res;
using CyclopsLoggerAndroid;
using Android.Locations;


using Android.Media;

using Android.Provider;

using System.Runtime.Serialization.Formatters.Binary;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Declaring orientation and screen-size changes makes Android call OnConfigurationChanged
    /// instead of recreating the activity, so a download in progress keeps its fields when the
    /// screen rotates.
    /// </summary>
    [Activity(Label = "Download Process", ScreenOrientation = ScreenOrientation.Sensor, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class ActivityDownloads : Activity
    {
        /// <summary>
        /// Intent extra key. Its value must be one of the three constants below; any other value
        /// makes OnCreate finish the activity, and a missing extra defaults to DownloadModeAll.
        /// </summary>
        public const string ExtraIntDownloadMode = "ExtraDownloadMode";

        public const int DownloadModeAll = 1;
        public const int DownloadModeRoutes = 2;
        public const int DownloadModeData = 3;

        /// <summary>
        /// Current phase. In All mode StartAllDownload moves it from All to Route and then to Data,
        /// so once a download starts it no longer reads All.
        /// </summary>
        private enum DownloadMode
        {
            All,
            Route,
            Data
        }

        private DownloadMode _dlMode;

        /// <summary>
        /// Zero-based slot index of the route being downloaded; -1 means none has started.
        /// RouteDownloader increments it before use, so -1 leads to slot 0, which is route 1.
        /// </summary>
        private int _activeRouteDownload = -1;
        /// <summary>
        /// Index into StaticData.RoutesList of the stored route matched to the ID read from the
        /// device; used to give readings location names. It is -1 when there is no match and is
        /// reset on every completion.
        /// </summary>
        private int _internalRouteNumber = -1;

        private string _activeRouteId = "";
        /// <summary>
        /// Base file name, without the .xml extension, copied from the edit box when Start is
        /// pressed.
        /// </summary>
        private string _dataFileName = "";

        Android.Content.Res.Orientation _orientation;

        /// <summary>
        /// Per-slot arrays sized from MaxStoredRoutes when the activity is constructed; slot i is
        /// route number i + 1. They hold the download flag, the received count shown in dialogs,
        /// and the file name base.
        /// </summary>
        private bool[] _downloadRoutes = new bool[StaticData.ActiveCyclops.MaxStoredRoutes];
        private int[] _downloadedRouteSize = new int[StaticData.ActiveCyclops.MaxStoredRoutes];
        private string[] _routeFileNames = new string[StaticData.ActiveCyclops.MaxStoredRoutes];

        /// <summary>
        /// In route mode this counts the readings received. In polled data mode it is the 1-based
        /// memory slot currently requested, and it is also the count shown to the user.
        /// </summary>
        private int _downloadCounter;
        /// <summary>
        /// Expected total: taken from each reading's downloadLength in route mode, or from
        /// GetMemoryDownloadSize in polled mode.
        /// </summary>
        private int _downloadSize;

        /// <summary>
        /// Counts completions for the current polling run. It is reset to 0 after a successful read
        /// and checked against 5 after each increment, so after a good read, four completions in a
        /// row with no matching reading stop the polling.
        /// </summary>
        private int _polledRetryCount;
        private const int _polledRetryMax = 5;
        /// <summary>
        /// Set by the reading handler when a reading's slot equals the requested slot; tells the
        /// completion handler to advance rather than retry.
        /// </summary>
        private bool _polledDownloadRead;

        private bool _polledDownload;

        private bool _eraseOnComplete;
        /// <summary>
        /// True in All mode. It keeps one data object across the phases, skips the per-route files,
        /// selects ShowSavedDialogAll, and makes erasing clear the routes as well.
        /// </summary>
        private bool _allDownload;

        private TemperatureData _downloadedData;

        // Progress dialog
        ProgressDialog _progressDialog;

        /// <summary>
        /// Maps the extra to a mode, sets up the action bar, builds the layout and subscribes to
        /// the device events.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            switch (Intent.GetIntExtra(ExtraIntDownloadMode, DownloadModeAll))
            {
                case DownloadModeAll:
                    _dlMode = DownloadMode.All;
                    break;
                case DownloadModeData:
                    _dlMode = DownloadMode.Data;
                    break;
                case DownloadModeRoutes:
                    _dlMode = DownloadMode.Route;
                    break;
                default:
                    // Returning here means an unknown mode never builds a layout and never
                    // subscribes.
                    Finish();
                    return;
            }

            // Window features must be requested before SetContentView, which SetupLayout calls
            // later.
            RequestWindowFeature(WindowFeatures.ActionBar);
            ActionBar.SetDisplayUseLogoEnabled(false);
            ActionBar.SetDisplayShowHomeEnabled(true);
            switch (_dlMode)
            {
                case DownloadMode.All:
                    ActionBar.Title = this.Resources.GetString(Resource.String.title_download_all);
                    break;
                case DownloadMode.Data:
                    ActionBar.Title = this.Resources.GetString(Resource.String.title_download_data);
                    break;
                case DownloadMode.Route:
                    ActionBar.Title = this.Resources.GetString(Resource.String.title_download_route);
                    break;
            }
            ActionBar.SetDisplayShowTitleEnabled(true);
            ActionBar.SetBackgroundDrawable(this.Resources.GetDrawable(Resource.Drawable.ActionBarGradientWhite));

            // Stored so that OnConfigurationChanged can tell a real rotation from other
            // configuration changes.
            _orientation = this.Resources.Configuration.Orientation;

            SetupLayout();

            // The device object is shared and outlives this activity, so these subscriptions are
            // undone in OnDestroy.
            StaticData.ActiveCyclops.NewDownloadedReading += ActiveCyclops_NewDownloadedReading;
            StaticData.ActiveCyclops.DownloadComplete += ActiveCyclops_DownloadComplete;
            StaticData.ActiveCyclops.ConnectionChanged += ActiveCyclops_ConnectionChanged;
            
        }

        /// <summary>
        /// If the connection drops during a polled download, this clears the polling flags and
        /// calls the completion handler. That handler then takes the non-polled path: it dismisses
        /// the progress dialog and saves whatever has arrived. Route downloads are not handled
        /// here.
        /// </summary>
        private void ActiveCyclops_ConnectionChanged()
        {
            if (StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Disconnected ||
                StaticData.ActiveCyclops.ConnectionState == CyclopsDevice.ConnectionStates.Lost)
            {
                if (_polledDownload == true)
                {
                    _polledDownload = false;
                    _polledDownloadRead = false;
                    ActiveCyclops_DownloadComplete();
                }
            }
        }

        /// <summary>
        /// In polled mode this stores the reading and flags the slot as read when it matches the
        /// requested one; advancing the slot is left to the completion handler. Otherwise it counts
        /// the reading and updates the progress bar using the length the device reports.
        /// </summary>
        private void ActiveCyclops_NewDownloadedReading(TemperatureReading downloadedReading, int memorySlot, int downloadLength)
        {
            if (_polledDownload == true)
            {
                // The reading is stored even when its slot is not the one requested.
                _downloadedData.AddReading(downloadedReading);
                if (memorySlot == _downloadCounter)
                {
                    _polledDownloadRead = true;
                }
                return;
            }

            // Readings are labelled by position: memorySlot indexes the matched route's
            // LocationList. For example, slot 2 takes the third location's name, and slots past
            // the end of the list keep no names.
            if (_internalRouteNumber > -1 && memorySlot < StaticData.RoutesList[_internalRouteNumber].LocationList.Count)
            {
                downloadedReading.LocationName = StaticData.RoutesList[_internalRouteNumber].LocationList[memorySlot].Name;
                downloadedReading.RouteName = StaticData.RoutesList[_internalRouteNumber].RouteName;
            }

            _downloadedData.AddReading(downloadedReading);
            _downloadSize = downloadLength;

            _downloadCounter++;

            // Max is set again on every reading because the total arrives with each one.
            _progressDialog.Max = downloadLength;
            _progressDialog.Progress = _downloadCounter;
        }

        /// <summary>
        /// In polled mode this either requests the next slot, retries the same slot, or finishes.
        /// Finishing dismisses the dialog, then either saves the data or moves on to the next route
        /// on the UI thread.
        /// </summary>
        private void ActiveCyclops_DownloadComplete()
        {
            // Cleared so the next route's readings are not labelled with this route's locations.
            _internalRouteNumber = -1;
            if (_polledDownload == true)
            {
                _progressDialog.Progress = _downloadCounter;

                // Example with size 3: slot 1 is requested first. After each successful completion
                // the counter moves to 2 and then 3, and the completion that follows the request
                // for slot 3 sees 3 == 3 and finishes.
                if (_downloadCounter == _downloadSize)
                {
                    _polledDownload = false;
                    _polledDownloadRead = false;
                }
                else
                {
                    // The counter moves only if the requested slot arrived; otherwise the same
                    // slot is requested again.
                    if (_polledDownloadRead == true)
                    {
                        _downloadCounter++;
                        _polledRetryCount = 0;
                    }

                    _polledRetryCount++;
                    _polledDownloadRead = false;

                    // The next request is sent from a background task after a 10 ms pause.
                    // Returning here keeps the progress dialog open for that request.
                    if (_polledRetryCount != _polledRetryMax)
                    {
                        Task.Run(() =>
                        {
                            // Delay between reads
                            Thread.Sleep(10);
                            StaticData.ActiveCyclops.BeginPolledMemoryDownload(_downloadCounter);
                        });
                        return;
                    }
                    // Retries are used up, so polling stops and the code below finishes with the
                    // readings collected so far.
                    _polledDownload = false;
                }
            }

            _progressDialog.Progress = 0;

            Log.Info("CyclopsLogger", String.Format("Downloaded {0} / {1}", _downloadCounter, _downloadSize));

            // Dismissing the dialog and showing dialogs touch views, and this handler can run on a
            // background thread (DownloadDataPolled calls it from one), so this part is posted to
            // the UI thread.
            RunOnUiThread(() =>
            {
                _progressDialog.Dismiss();
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                // Data download - All or Data mode
                if (_dlMode == DownloadMode.Data)
                {
                    // When erasing, the save happens in EraseDataLogged's UI callback after the
                    // erase finishes; the readings are already held in memory.
                    if (_eraseOnComplete == true)
                    {
                        EraseDataLogged();
                    }
                    else
                    {
                        // Save to SD Card
                        string path = _dataFileName + ".xml";
                        // The Data phase, including the last phase of All mode, writes a single
                        // file named _dataFileName plus .xml.
                        path = SDExport.GetSDPath(path);

                        // Show saved dialog
                        if (_allDownload == true)
                        {
                            // In All mode the same data object also holds the route readings, so
                            // this one file contains everything, and the dialog lists per-route
                            // counts.
                            SDExport.ExportXMLWithDialog(this, path, _downloadedData.GetXMLClass(), ShowSavedDialogAll);
                            
                        }
                        else
                        {
                            SDExport.ExportXMLWithDialog(this, path, _downloadedData.GetXMLClass(), ShowSavedDialogData);
                        }
                    }

                }
                // Route phase: record this slot's count, then either save it or move on to the
                // next slot.
                if (_dlMode == DownloadMode.Route) // Save to file
                {
                    if (_activeRouteDownload < StaticData.ActiveCyclops.MaxStoredRoutes &&
                        _activeRouteDownload > -1)
                    {
                        // Record downloaded count statistic for dialog
                        _downloadedRouteSize[_activeRouteDownload] = _downloadCounter;
                        // An empty route saves no file and goes straight to the next slot.
                        if (_downloadCounter > 0)
                        {
                            if (_allDownload == false)
                            {
                                // The export callback, RouteSavedCallback, starts the next slot,
                                // so routes are downloaded strictly one after another.
                                string path = _routeFileNames[_activeRouteDownload] + ".xml";
                                path = SDExport.GetSDPath(path);
                                // Show saved dialog
                                SDExport.ExportXMLWithDialog(this, path, _downloadedData.GetXMLClass(), RouteSavedCallback);
                            }
                            else
                            {
                                // All mode writes no per-route file; the readings stay in the
                                // shared data object until the data phase saves it.
                                RouteDownloader();
                            }
                        }
                        else
                        {
                            RouteDownloader();
                        }
                    }
                    else
                    {
                        RouteDownloader();
                    }
                }

            });


        }

        /// <summary>
        /// Final dialog for Data mode, showing the downloaded count against the expected total; OK
        /// closes the activity.
        /// </summary>
        private void ShowSavedDialogData(bool result, string fileName)
        {
            // Confirm save completed
            AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
            builder1.SetIcon(Resource.Drawable.reading);
            builder1.SetTitle(Resource.String.title_download_data);
            string dialogText = this.Resources.GetString(Resource.String.message_download_saved) + "\n";
            dialogText += String.Format(this.Resources.GetString(Resource.String.message_download_count_total), _downloadCounter, _downloadSize);
            builder1.SetMessage(dialogText);
            builder1.SetPositiveButton(Resource.String.app_ok, (s, e) =>
            {
                Finish();
            });
            builder1.Show();
        }

        /// <summary>
        /// Final dialog for All mode. It lists the count for every slot flagged in _downloadRoutes,
        /// with i + 1 giving the route number, followed by the data total.
        /// </summary>
        private void ShowSavedDialogAll(bool result, string fileName)
        {
            // Confirm save completed
            AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
            builder1.SetIcon(Resource.Drawable.reading);
            builder1.SetTitle(Resource.String.title_download_data);
            string dialogText = this.Resources.GetString(Resource.String.message_download_saved) + "\n";
            for (int i = 0; i < StaticData.ActiveCyclops.MaxStoredRoutes; i++)
            {
                if (_downloadRoutes[i] == true)
                {
                    dialogText += String.Format(this.Resources.GetString(Resource.String.message_download_routes_count_sum), _downloadedRouteSize[i], i + 1);
                    dialogText += "\n";
                }
            }
            dialogText += String.Format(this.Resources.GetString(Resource.String.message_download_count_total), _downloadCounter, _downloadSize);
            builder1.SetMessage(dialogText);
            builder1.SetPositiveButton(Resource.String.app_ok, (s, e) =>
            {
                Finish();
            });
            builder1.Show();
        }

        /// <summary>
        /// Shows a spinner, then on a background task erases the logged memory and, in All mode,
        /// every route slot. Afterwards, on the UI thread, it saves the data already collected.
        /// </summary>
        private void EraseDataLogged()
        {
            ProgressDialog progDialog = new ProgressDialog(this);
            progDialog.SetIcon(Resource.Drawable.alert);
            progDialog.SetTitle(Resource.String.title_data_clear_all);
            progDialog.SetMessage(this.Resources.GetString(Resource.String.label_data_downloading));
            progDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
            progDialog.SetCancelable(false);
            progDialog.Show();

            Task t = new Task(() =>
            {
                StaticData.ActiveCyclops.EraseMemory();
                if (_allDownload == true)
                {
                    // Route numbers here run from 1 to MaxStoredRoutes, the same 1-based numbering
                    // that StartRouteDownload uses.
                    for (int i = 1; i <= StaticData.ActiveCyclops.MaxStoredRoutes; i++)
                    {
                        Thread.Sleep(100);
                        StaticData.ActiveCyclops.EraseRoute(i);
                        // The ".NONE" ID written here is short enough that StartRouteDownload
                        // never matches it to a stored route.
                        StaticData.ActiveCyclops.SetRouteID(i, ".NONE");
                    }
                }

                RunOnUiThread(() =>
                {
                    progDialog.Dismiss();
                    string path = _dataFileName + ".xml";
                    // SD Card path
                    path = SDExport.GetSDPath(path);

                    // Show saved dialog
                    if (_allDownload == true)
                    {
                        SDExport.ExportXMLWithDialog(this, path, _downloadedData.GetXMLClass(), ShowSavedDialogAll);
                    }
                    else
                    {
                        SDExport.ExportXMLWithDialog(this, path, _downloadedData.GetXMLClass(), ShowSavedDialogData);
                    }
                });
            });
            t.Start();
        }

        /// <summary>
        /// Summary shown by RouteDownloader once Route mode has passed the last slot outside All
        /// mode; it lists the counts of the flagged routes.
        /// </summary>
        private void ShowSavedRouteData(bool result, string fileName)
        {
            // Confirm save completed
            AlertDialog.Builder builder1 = new AlertDialog.Builder(this);
            builder1.SetIcon(Resource.Drawable.reading);
            builder1.SetTitle(Resource.String.title_download_data);
            string dialogText = this.Resources.GetString(Resource.String.message_download_saved) + "\n";
            if (_dlMode == DownloadMode.Route)
            {
                for (int i = 0; i < StaticData.ActiveCyclops.MaxStoredRoutes; i++)
                {
                    if (_downloadRoutes[i] == true)
                    {
                        dialogText += String.Format(this.Resources.GetString(Resource.String.message_download_routes_count_sum), _downloadedRouteSize[i], i + 1);
                        dialogText += "\n";
                    }
                }
            }
            builder1.SetMessage(dialogText);
            builder1.SetPositiveButton(Resource.String.app_ok, (s, e) =>
            {
                Finish();
            });
            builder1.Show();
        }

        /// <summary>
        /// Continues with the next slot whatever the save result was.
        /// </summary>
        private void RouteSavedCallback(bool result, string fileName)
        {
            RouteDownloader();
        }

        /// <summary>
        /// Removes the handlers so the shared device object stops calling into a destroyed
        /// activity.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            StaticData.ActiveCyclops.NewDownloadedReading -= ActiveCyclops_NewDownloadedReading;
            StaticData.ActiveCyclops.DownloadComplete -= ActiveCyclops_DownloadComplete;
            StaticData.ActiveCyclops.ConnectionChanged -= ActiveCyclops_ConnectionChanged;
                
        }


        /// <summary>
        /// Creates the progress dialog only once, so it survives re-layouts, then loads the mode's
        /// layout and wires its Start button. It resets every download flag to true each time it
        /// runs.
        /// </summary>
        private void SetupLayout()
        {
            if (_progressDialog == null)
            {
                _progressDialog = new ProgressDialog(this);
                _progressDialog.SetTitle(Resource.String.title_progress);
                _progressDialog.SetIcon(Resource.Drawable.reading);
                _progressDialog.SetMessage(this.Resources.GetString(Resource.String.label_data_downloading));
                _progressDialog.Indeterminate = false;
                // This value is replaced later by the real totals.
                _progressDialog.Max = 2;
                _progressDialog.SetProgressStyle(ProgressDialogStyle.Horizontal);
                _progressDialog.SetCancelable(false);
            }
            for (int i = 0; i < StaticData.ActiveCyclops.MaxStoredRoutes; i++)
            {
                _downloadRoutes[i] = true;
            }

            switch (_dlMode)
            {
                case DownloadMode.All:
                    SetContentView(Resource.Layout.layout_activity_download_all);
                    _allDownload = true;
                    // Assign time-stamped file name
                    EditText dataAllFileNameEditText = (EditText)FindViewById(Resource.Id.textDownloadAllFileName);
                    // The default name embeds day, month, year and time, so repeated downloads get
                    // different files.
                    dataAllFileNameEditText.Text = "Download-" + DateTime.Now.ToString("ddMMyy-HHmmss");

                    // Start download
                    Button dataAllButton = (Button)FindViewById(Resource.Id.ButtonDownloadAllStart);
                    // On click, the file name and the erase choice are read, then the All sequence
                    // starts.
                    dataAllButton.Click += (s, e) =>
                    {
                        string fileName = dataAllFileNameEditText.Text;
                        _dataFileName = fileName;
                        _eraseOnComplete = ((CheckBox)FindViewById(Resource.Id.checkBoxDownloadAllEraseAfter)).Checked;
                        StartAllDownload();
                    };
                    break;

                case DownloadMode.Data:
                    SetContentView(Resource.Layout.layout_activity_download_data);
                    // Assign time-stamped file name
                    EditText dataFileNameEditText = (EditText)FindViewById(Resource.Id.textDownloadAllFileName);
                    dataFileNameEditText.Text = "Download-" + DateTime.Now.ToString("ddMMyy-HHmmss");

                    // Start download
                    Button dataButton = (Button)FindViewById(Resource.Id.ButtonDownloadAllStart);
                    dataButton.Click += (s, e) =>
                    {
                        // File name
                        _dataFileName = dataFileNameEditText.Text;
                        _eraseOnComplete = ((CheckBox)FindViewById(Resource.Id.checkBoxDownloadAllEraseAfter)).Checked;

                        StartDataDownload();
                    };
                    break;

                case DownloadMode.Route:
                    SetContentView(Resource.Layout.layout_activity_download_route);
                    LinearLayout outerContainer = (LinearLayout)FindViewById(Resource.Id.innerLayoutDownloadRouteTable);
                    // The layout has fixed rows tagged rto1 to rto9; rows past MaxStoredRoutes are
                    // unchecked and hidden. The click handler below looks up rows 1 to
                    // MaxStoredRoutes by the same tags.
                    for (int i = 0; i < 9; i++)
                    {
                        RelativeLayout viewLayout = (RelativeLayout)outerContainer.FindViewWithTag("rto" + (i + 1));
                        EditText fileNameEntry = (EditText)viewLayout.FindViewById(Resource.Id.textDownloadRouteName);
                        CheckBox downloadRouteCheck = (CheckBox)viewLayout.FindViewById(Resource.Id.checkBoxDownloadRouteDownload);
                        // For route 3 this gives the timestamped name followed by the route label
                        // and the digit 3.
                        fileNameEntry.Text = "Download-" + DateTime.Now.ToString("ddMMyy-HHmmss") + "-" + this.Resources.GetString(Resource.String.label_route) + (i + 1);
                        if ((i + 1) > StaticData.ActiveCyclops.MaxStoredRoutes)
                        {
                            downloadRouteCheck.Checked = false;
                            viewLayout.Visibility = ViewStates.Gone;
                        }
                    }

                    
                    // Reset so the first RouteDownloader call starts at slot 0.
                    _activeRouteDownload = -1;

                    // Start download
                    Button routesButton = (Button)FindViewById(Resource.Id.ButtonDownloadAllStart);
                    // Flags and file names are captured at click time, then the route chain
                    // begins.
                    routesButton.Click += (s, e) =>
                    {
                        _eraseOnComplete = ((CheckBox)FindViewById(Resource.Id.checkBoxDownloadAllEraseAfter)).Checked;

                        // File names per route bag
                        if (_dlMode == DownloadMode.Route)
                        {
                            outerContainer = (LinearLayout)FindViewById(Resource.Id.innerLayoutDownloadRouteTable);
                            for (int i = 0; i < StaticData.ActiveCyclops.MaxStoredRoutes; i++)
                            {
                                View viewLayout = outerContainer.FindViewWithTag("rto" + (i + 1));
                                EditText fileNameEntry = (EditText)viewLayout.FindViewById(Resource.Id.textDownloadRouteName);
                                CheckBox downloadRouteCheck = (CheckBox)viewLayout.FindViewById(Resource.Id.checkBoxDownloadRouteDownload);
                                _downloadRoutes[i] = downloadRouteCheck.Checked;
                                _routeFileNames[i] = fileNameEntry.Text;
                            }
                        }
                        RouteDownloader();
                    };
                    break;
            }

        }

        /// <summary>
        /// Takes a 1-based route number. It shows the dialog, starts a fresh data object unless in
        /// All mode, and resets the counter. In the background it reads the route ID, tries to
        /// match a stored route, then starts the download; readings and completion come back
        /// through the event handlers.
        /// </summary>
        private void StartRouteDownload(int routeNumber)
        {
            _progressDialog.Max = 100;
            _progressDialog.SetMessage(String.Format(this.Resources.GetString(Resource.String.label_route_loading), routeNumber));
            _progressDialog.SetTitle(Resource.String.title_download_route);
            _progressDialog.Show();
            if (_allDownload == false)
            {
                _downloadedData = new TemperatureData(new TemperatureDataXml());
                _downloadedData.loggerProcessing = false;
            }

            _downloadCounter = 0;

            Task.Run(() =>
            {
                Thread.Sleep(500);
                StaticData.ActiveCyclops.ReadRouteId(routeNumber);
                // RouteID is zero-based, while routeNumber is 1-based.
                _activeRouteId = StaticData.ActiveCyclops.RouteID[routeNumber - 1];
                // Attach existing route for location names
                _internalRouteNumber = -1;
                int routeCount = StaticData.RoutesList.Count;
                // Cleanup
                _activeRouteId = _activeRouteId.TrimEnd(new char[] { '.' });
                // IDs of 7 characters or fewer are never matched, so their readings get no
                // location names.
                if (_activeRouteId.Length > 7)
                {
                    for (int i = 0; i < routeCount; i++)
                    {
                        // The first stored route whose UID contains the ID wins.
                        if (StaticData.RoutesList[i].UidString.Contains(_activeRouteId))
                        {
                            _internalRouteNumber = i;
                            break;
                        }
                    }
                }
                StaticData.ActiveCyclops.BeginRouteDownload(routeNumber);
            });

        }

        /// <summary>
        /// Moves to the next slot and skips unflagged slots by calling itself, which recurses at
        /// most MaxStoredRoutes deep. After the last slot, All mode goes on to the data phase and
        /// Route mode shows its summary.
        /// </summary>
        private void RouteDownloader()
        {
            // Up route
            _activeRouteDownload++;
            // Finished?
            if (_activeRouteDownload >= StaticData.ActiveCyclops.MaxStoredRoutes)
            {
                if (_allDownload == true)
                {
                    StartAllDownload();
                }
                else
                {
                    ShowSavedRouteData(true, "test");
                }
            }
            else
            {
                if (_downloadRoutes[_activeRouteDownload] == true)
                {
                    // Clear old stats
                    _downloadedRouteSize[_activeRouteDownload] = 0;
                    // Download
                    StartRouteDownload(_activeRouteDownload + 1);
                }
                else
                {
                    RouteDownloader();
                }
            }
        }

        /// <summary>
        /// Advances the All sequence. From All it starts a route pass with every slot flagged and
        /// one shared data object; from Route it switches to Data. Other phases do nothing.
        /// </summary>
        private void StartAllDownload()
        {
            RunOnUiThread(() =>
            {
                _allDownload = true;
                // Start next download
                switch (_dlMode)
                {
                    case DownloadMode.All:
                        _dlMode = DownloadMode.Route;
                        // Reset stuff
                        _activeRouteDownload = -1;

                        // All mode ignores the route checkboxes and downloads every slot.
                        for (int i = 0; i < _downloadRoutes.Length; i++)
                        {
                            _downloadRoutes[i] = true;
                        }
                        _downloadedData = new TemperatureData(new TemperatureDataXml());
                        _downloadedData.loggerProcessing = false;

                        RouteDownloader();
                        break;
                    case DownloadMode.Route:
                        _dlMode = DownloadMode.Data;
                        StartDataDownload();
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Keeps the screen on (the flag is cleared on completion), shows the dialog, starts a
        /// fresh data object unless in All mode, then begins polling on a background task after 500
        /// ms.
        /// </summary>
        private void StartDataDownload()
        {
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            _progressDialog.Show();


            if (_allDownload == false)
            {
                _downloadedData = new TemperatureData(new TemperatureDataXml());
                _downloadedData.loggerProcessing = false;
            }

            _progressDialog.SetTitle(Resource.String.title_download_data);
            _progressDialog.SetMessage(this.Resources.GetString(Resource.String.label_data_downloading));

            _downloadCounter = 0;

            _progressDialog.Progress = 0;


            // Stays false until DownloadDataPolled knows the memory size.
            _polledDownload = false;

            Task.Run(() =>
            {
                Thread.Sleep(500);
                DownloadDataPolled();
            });
        }

        /// <summary>
        /// A size of zero or less finishes at once with nothing downloaded. Otherwise the dialog's
        /// max is set on the UI thread and polling starts at slot 1; slots are 1-based, so size 3
        /// requests slots 1, 2 and 3.
        /// </summary>
        private void DownloadDataPolled()
        {
            // Runs on a background task: ask the instrument how many readings it holds
            int memorySize = StaticData.ActiveCyclops.GetMemoryDownloadSize();
            if (memorySize <= 0)
            {
                _downloadSize = 0;
                // Called on this background thread; _polledDownload is still false, so the handler
                // goes straight to its UI-thread finish.
                ActiveCyclops_DownloadComplete();
                return;
            }

            _downloadSize = memorySize;
            RunOnUiThread(() =>
            {
                _progressDialog.Max = _downloadSize;
            });

            // All the polling state is set before the first request, so the first reading already
            // sees polled mode.
            _downloadCounter = 1;
            _polledRetryCount = 0;
            _polledDownloadRead = false;
            _polledDownload = true;
            StaticData.ActiveCyclops.BeginPolledMemoryDownload(_downloadCounter);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // The layout is rebuilt only before any route slot has started. Rebuilding resets the
            // default file names and the download flags.
            if (newConfig.Orientation != _orientation && _activeRouteDownload == -1)
            {
                SetupLayout();
                _orientation = newConfig.Orientation;
            }
        }
    }


}
