using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Net;
using System.IO;
using Android.Content.PM;
using Android.Webkit;
using Android.Util;
using System.Threading.Tasks;
using System.Threading;

namespace CyclopsLoggerAndroid
{
    [Activity(Label = "WebUpdater", Theme = "@android:style/Theme.NoDisplay")]
    public partial class ActivityWebUpdater : Activity
    {
        const string ServerAddressVersion = "http://updates.example/updates/cl4a/ver.txt";
        const string ServerAddressFile = "http://updates.example/updates/cl4a/update.apk";

        bool _updateOK;
        string _updateFile;
        bool _updateReady;

        bool _checkOnly;

        public const string EXTRA_BOOL_CHECK_ONLY = "ExtaCheckOnly";
        public const string EXTRA_BOOL_UPDATE_AVAIL = "ExtraUpdateReady";

        ProgressDialog pdialog;
        void ShowProgressDialog()
        {
            pdialog.Show();
        }

      

        protected override void OnCreate(Bundle bundle)
        {
            
            base.OnCreate(bundle);

            // Self-update is off or not allowed for this build. The activity reports no update and
            // returns without starting any network work.
            if ((!StaticData.SelfUpdate) | StaticData.GooglePlayBuild)
            {
                Intent result = new Intent();
                result.PutExtra(EXTRA_BOOL_UPDATE_AVAIL, _updateReady);
                result.PutExtra(EXTRA_BOOL_CHECK_ONLY, false);
                SetResult(Result.Ok, result);
                Finish();
                return;
            }

            _updateFile = SDExport.GetSDPath("update.apk");
            _checkOnly = this.Intent.GetBooleanExtra(EXTRA_BOOL_CHECK_ONLY, false);

            // The progress dialog exists only outside check-only mode. Any code touching pdialog
            // must run on the non-check-only path.
            if (!_checkOnly)
            {
                pdialog = new ProgressDialog(this);
                pdialog.SetTitle(Resources.GetString(Resource.String.actWebUpdChecking));
                pdialog.Indeterminate = false;
                pdialog.SetCancelable(false);
                pdialog.SetProgressStyle(ProgressDialogStyle.Horizontal);
            }

            // UpdateTask blocks on network and on AskMajorUpdate, so it runs off the UI thread.
            // Completion is polled every 100 ms before UpdateDone runs.
            Task.Run(() =>
            {
                Task upd = new Task(UpdateTask);
                upd.Start();
                while (!upd.IsCompleted)
                    Thread.Sleep(100);
                UpdateDone();
            });
        }

        /// <summary>
        /// Runs on a worker thread after UpdateTask finishes. UI work must go through
        /// RunOnUiThread.
        /// </summary>
        void UpdateDone()
        {
            if (_checkOnly)
            {
                Intent result = new Intent();
                result.PutExtra(EXTRA_BOOL_UPDATE_AVAIL, _updateReady);
                result.PutExtra(EXTRA_BOOL_CHECK_ONLY, true);
                SetResult(Result.Ok, result);
                Finish();
                return;
            }

            if (_updateOK)
            {
                MessageDialog("Downloaded OK");
            }

            if (_updateOK)
            {
                    // Keeps the "Downloaded OK" toast on screen for two seconds before the
                    // installer view opens. This sleep is on the worker thread.
                    System.Threading.Thread.Sleep(2000);
                    RunOnUiThread(() =>
                     {
                         try
                         {
                             Intent inte = new Intent(Intent.ActionView);
                             var file = Android.Net.Uri.FromFile(new Java.IO.File(_updateFile));
                             string url = file.ToString();
                             string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(MimeTypeMap.GetFileExtensionFromUrl(url));
                             inte.SetDataAndType(file, mimeType);
                             this.StartActivity(inte);
                         }
                         catch (Exception ex)
                         {
                             MessageDialog(ex.ToString());
                         }
                         Finish();
                     });
            }
            else
            {
                Finish();
            }
        }

        void UpdateTask()
        {
            _updateReady = false;

            int serverVersion = GetServerVersion();

            if (serverVersion == -1)
            {
                MessageDialog("Can't load version info");
                _updateOK = false;
                return;
            }

            int localVersion = PackageManager.GetPackageInfo(PackageName, 0).VersionCode;

            // Version codes are compared by hundreds as the major version. For example, 412 and
            // 499 both give 4 and update without asking, while 412 and 503 give 4 and 5 and ask
            // first.
            int localVersionM = localVersion / 100;
            int serverVerM = serverVersion / 100;


            if (serverVersion <= localVersion)
            {
                MessageDialog("No New Update");
                _updateOK = false;
                _updateReady = false;
                return;
            }

            _updateReady = true;

            // The check-only path stops here: _updateReady is set and nothing is downloaded.
            // DownloadFile therefore only runs when pdialog was created in OnCreate.
            if (_checkOnly)
                return;

            if ((serverVerM != localVersionM) && (!AskMajorUpdate()))
            {
                _updateOK = false;
                return;
            }

            if (!DownloadFile())
            {
                MessageDialog("Error downloading update");
                _updateOK = false;
                return;
            }

            _updateOK = true;
        }

        /// <summary>
        /// Blocks the calling worker thread until a dialog button is pressed. It must never be
        /// called on the UI thread, because the dialog is posted there and the wait loop would then
        /// never end.
        /// </summary>
        bool AskMajorUpdate()
        {
            bool waitingResult = true;
            bool dialogResult = false;

            RunOnUiThread(() =>
            {
                AlertDialog.Builder bld = new AlertDialog.Builder(this);
                bld.SetMessage(Resource.String.actWebUpdMajorText);
                bld.SetTitle(Resource.String.actWebUpdMajorTitle);
                // Not cancelable, so the wait below can only end through one of the two buttons.
                bld.SetCancelable(false);

                // The positive button carries the Cancel label and yields false. The negative
                // button carries Yes and yields true.
                bld.SetPositiveButton(Resource.String.btnCancel, (s, e) =>
                {
                    waitingResult = false;
                    dialogResult = false;

                });
                bld.SetNegativeButton(Resource.String.btnYes, (s, e) =>
                {
                    waitingResult = false;
                    dialogResult = true;

                });
                bld.Show();
            });

            while (waitingResult)
            {
                Thread.Sleep(100);
            }

            return dialogResult;
        }

        void MessageDialog(String Message)
        {
            // Check-only runs give no user feedback at all.
            if (_checkOnly)
                return;

            RunOnUiThread(() =>
                {
                    Toast.MakeText(this, Message, ToastLength.Long).Show();
                });
        }

        /// <summary>
        /// Returns -1 for any failure: timeout, an unparsable body, or an unknown length
        /// (ContentLength -1 makes the array allocation throw, and the catch turns that into -1).
        /// </summary>
        int GetServerVersion()
        {
            try
            {

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(ServerAddressVersion);
                // This timeout bounds only GetResponse; the body read has its own 5 second
                // deadline below.
                request.Timeout = 10000;
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                int contentLength = (int)response.ContentLength;
                using Stream stream = response.GetResponseStream();

                byte[] d = new byte[contentLength];
                int b = 0;

                DateTime dt = DateTime.UtcNow.AddSeconds(5);
                while (b < contentLength)
                {
                    b += stream.Read(d, b, contentLength - b);
                    System.Threading.Thread.Sleep(1);
                    if (DateTime.Compare(dt, DateTime.UtcNow) < 0)
                    {
                        stream.Close();
                        response.Close();
                        request.Abort();
                        return -1;
                    }
                }

                stream.Close();
                response.Close();
                request.Abort();

                // The body is expected to hold just an integer version code; surrounding
                // whitespace or a newline is trimmed.
                return int.Parse(System.Text.ASCIIEncoding.ASCII.GetString(d).Trim());

            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the whole APK into memory. The file is written only after every ContentLength byte
        /// has arrived, so a failed download never replaces the file on disk.
        /// </summary>
        bool DownloadFile()
        {
            try
            {

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(ServerAddressFile);
                request.Timeout = 10000;
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                int contentLength = (int)response.ContentLength;
                using Stream stream = response.GetResponseStream();

                byte[] d = new byte[contentLength];
                int b = 0;

                RunOnUiThread(() =>
                {
                    pdialog.Max = contentLength;
                    pdialog.Progress = 0;
                    ShowProgressDialog();
                });

                // The download is allowed 120 seconds in total, checked after each read.
                DateTime dt = DateTime.UtcNow.AddSeconds(120);
                while (b < contentLength)
                {
                    int r = stream.Read(d, b, contentLength - b);
                    b += r;
                    // Copied to a local so each posted lambda reports the count from its own
                    // iteration, not the later value of b.
                    int progress = b;
                    RunOnUiThread(() => { pdialog.Progress = progress; });
                    System.Threading.Thread.Sleep(1);
                    // A read of zero or fewer bytes means the stream ended before ContentLength
                    // was reached; that counts as a failure.
                    if ((r <= 0) || (DateTime.Compare(dt, DateTime.UtcNow) < 0))
                    {
                        stream.Close();
                        response.Close();
                        request.Abort();
                        RunOnUiThread(() => { pdialog.Dismiss(); });
                        return false;
                    }
                }

                stream.Close();
                response.Close();
                request.Abort();

                File.WriteAllBytes(_updateFile, d);
                RunOnUiThread(() => { pdialog.Dismiss(); });
                return true;

            }
            catch
            {
                // The progress dialog is dismissed on every exit path: success, short read,
                // timeout and exception.
                RunOnUiThread(() => { pdialog.Dismiss(); });
                return false;
            }
        }
    }
}
