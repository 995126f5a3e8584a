// Stand-in of the Android host (Mono.Android), not Android: the runtime that runs the app (UI thread,
// activities, services, broadcasts, resources, dialogs, notifications, storage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    internal static partial class Host
    {
        internal const int ScreenWidth = 480, ScreenHeight = 800, RowHeight = 48, MaxRows = 30;
        internal const float Density = 1.5f;

        internal static Assembly AppAssembly;
        internal static Type ResourceClass;
        internal static string BaseDir;
        internal static XElement Manifest;
        internal static Application Application;
        internal static readonly List<Activity> Activities = new List<Activity>();
        internal static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        internal static readonly List<(IServiceConnection Connection, Service Service, Intent Intent)> Connections = new List<(IServiceConnection, Service, Intent)>();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        internal static readonly SortedDictionary<int, Notification> Notifications = new SortedDictionary<int, Notification>();
        internal static readonly List<(string Text, DateTime Time)> Lines = new List<(string, DateTime)>();
        static Dictionary<string, string> _strings;

        internal static void Reset(Assembly app)
        {
            AppAssembly = app;
            ResourceClass = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("String") != null);
            BaseDir = Path.GetDirectoryName(app.Location);
            Manifest = XDocument.Load(Path.Combine(BaseDir, "Properties", "AndroidManifest.xml")).Root;
            _strings = XDocument.Load(Path.Combine(BaseDir, "Resources", "values", "Strings.xml")).Root.Elements("string")
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n"));
            Activities.Clear();
            Services.Clear();
            Connections.Clear();
            lock (Receivers) Receivers.Clear();
            Dialogs.Clear();
            lock (Lines) { Lines.Clear(); Notifications.Clear(); }
            Content.Res.Resources.Instance.Configuration.Orientation = Content.Res.Orientation.Portrait;
            Application = new Application();
        }

        // ---- UI thread ----

        internal static void Post(Action action) => Looper.MainLooper.Post(action);

        internal static void RunOnUi(Action action)
        {
            if (Looper.MainLooper.IsCurrent) action(); else Post(action);
        }

        // ---- storage ----

        internal static string StorageFolder(string sub)
        {
            string root = System.Environment.GetEnvironmentVariable("ANDROID_STORAGE");
            if (string.IsNullOrEmpty(root)) root = "android-storage";
            string path = Path.GetFullPath(sub == null ? root : Path.Combine(root, sub));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string AssetFile(string relative) => Path.Combine(BaseDir, "Assets", relative);

        // ---- resources ----

        internal static string ResourceName(string type, int id) =>
            ResourceClass.GetNestedType(type)?.GetFields().FirstOrDefault(f => f.IsStatic && f.FieldType == typeof(int) && (int)f.GetValue(null) == id)?.Name;

        internal static int ResourceId(string type, string name)
        {
            FieldInfo field = ResourceClass.GetNestedType(type)?.GetField(name);
            if (field == null) throw new InvalidOperationException("no resource " + type + "." + name);
            return (int)field.GetValue(null);
        }

        internal static string ResourceFile(string type, int id, string folder, params string[] extensions)
        {
            string name = ResourceName(type, id);
            if (name == null) return null;
            return extensions.Select(e => Path.Combine(BaseDir, "Resources", folder, name + e)).FirstOrDefault(File.Exists);
        }

        internal static string GetString(int id)
        {
            string name = ResourceName("String", id);
            if (name == null || !_strings.TryGetValue(name, out string text))
                throw new InvalidOperationException("Resources$NotFoundException: String resource ID #0x" + id.ToString("x"));
            return text;
        }

        /// <summary>A BitmapDrawable whose bitmap has the PNG's size.</summary>
        internal static Graphics.Drawables.Drawable GetDrawable(int id)
        {
            // The PNG's own pixel size is used. Android treats an image in the plain drawable
            // folder as medium density and scales it by the screen density (1.5 here), so a 32 by
            // 32 file there would come out 48 by 48.
            string path = ResourceFile("Drawable", id, "drawable", ".png")
                ?? throw new InvalidOperationException("Resources$NotFoundException: Drawable resource ID #0x" + id.ToString("x"));
            byte[] head = new byte[24];
            using (FileStream fs = File.OpenRead(path)) fs.ReadExactly(head, 0, 24);
            // The PNG standard puts the IHDR width as a big-endian int at byte 16 and the height
            // at byte 20.
            int width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            int height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return new Graphics.Drawables.BitmapDrawable(width, height);
        }

        internal static Type ViewType(string name)
        {
            if (name.Contains('.'))
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false, true)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidOperationException("no view class " + name);
            return new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }
                .Select(ns => typeof(Host).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("no view class " + name);
        }

        internal static Java.Lang.Object SystemService(Context context, string name)
        {
            switch (name)
            {
                case Context.LayoutInflaterService: return LayoutInflater.From(context);
                case Context.LocationService: return Locations.LocationManager.Instance;
                case Context.NotificationService: return NotificationManager.Instance;
                case Context.VibratorService: return new Vibrator();
                case Context.InputMethodService: return new Views.InputMethods.InputMethodManager();
                default: return null;
            }
        }

        // ---- screen output ----

        internal static void Show(string line) { lock (Lines) Lines.Add((line, DateTime.UtcNow)); }

        internal static void Notify(int id, Notification notification)
        {
            lock (Lines) { if (notification == null) Notifications.Remove(id); else Notifications[id] = notification; }
        }

        internal static void CancelNotifications() { lock (Lines) Notifications.Clear(); }

        /// <summary>The dialogs of the top activity's window (a covered activity's dialogs are not shown).</summary>
        internal static List<Dialog> ShownDialogs => Dialogs.Where(d => d.OwnerActivity == null || d.OwnerActivity == Top).ToList();

        internal static void ShowDialog(Dialog dialog) { Dialogs.Remove(dialog); Dialogs.Add(dialog); }
        internal static void DismissDialog(Dialog dialog) => Dialogs.Remove(dialog);

        // ---- broadcasts ----

        /// <summary>Delivers the intent to the receivers whose filter names its action, on the UI thread.</summary>
        internal static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> targets;
                lock (Receivers) targets = Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
                foreach (var r in targets) r.Receiver.OnReceive(r.Context, intent);
            });
        }

        // ---- services ----

        internal static void StartService(Intent intent) => Post(() => EnsureService(intent));

        static Service EnsureService(Intent intent)
        {
            if (!Services.TryGetValue(intent.ActivityType, out Service service))
            {
                service = (Service)Activator.CreateInstance(intent.ActivityType, true);
                Services[intent.ActivityType] = service;
                service.OnCreate();
            }
            return service;
        }

        internal static bool BindService(Intent intent, IServiceConnection connection)
        {
            Post(() =>
            {
                Service service = EnsureService(intent);
                // OnBind runs again for each bind here. Android calls it once per intent and gives
                // later clients the same binder.
                IBinder binder = service.OnBind(intent);
                Connections.Add((connection, service, intent));
                connection.OnServiceConnected(intent.Component, binder);
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection connection)
        {
            var found = Connections.Where(c => c.Connection == connection).ToList();
            foreach (var c in found)
            {
                Connections.Remove(c);
                // OnUnbind runs for each connection, and the service is never destroyed here.
                // Android calls OnUnbind once the last client is gone, and destroys a service that
                // was only bound.
                c.Service.OnUnbind(c.Intent);
            }
        }

        internal static void StopService(Service service)
        {
            Type type = Services.FirstOrDefault(s => s.Value == service).Key;
            if (type == null) return;
            Services.Remove(type);
            // The service is destroyed at once, even while bound. Android waits until the last
            // client unbinds.
            service.OnDestroy();
        }

        // ---- activities ----

        internal static Activity Top => Activities.LastOrDefault(a => !a.Destroyed);

        internal static ActivityAttribute AttributeOf(Type type) => type.GetCustomAttribute<ActivityAttribute>();

        /// <summary>Posted, as on Android: the new activity is created, started and resumed; the one below is paused and stopped.</summary>
        internal static void StartActivity(Activity caller, Intent intent, int requestCode)
        {
            Post(() =>
            {
                if (intent.ActivityType == null)
                {
                    SystemActivity(caller, intent, requestCode);
                    return;
                }
                Activity below = Top;
                below?.Pause();
                var activity = (Activity)Activator.CreateInstance(intent.ActivityType);
                activity.Intent = intent;
                activity.Caller = caller;
                activity.RequestCode = requestCode;
                Activities.Add(activity);
                Launch(activity);
                below?.Stop();
            });
        }

        static void Launch(Activity activity)
        {
            activity.Create();
            if (activity.IsFinishing) return;
            activity.Start();
            activity.Resume();
            activity.OptionsMenu = new Menu();
            activity.OnCreateOptionsMenu(activity.OptionsMenu);
        }

        /// <summary>Intents with no class are the system's: enabling Bluetooth answers Ok, others open outside the app.</summary>
        static void SystemActivity(Activity caller, Intent intent, int requestCode)
        {
            Result result = Result.Canceled;
            if (intent.Action == Bluetooth.BluetoothAdapter.ActionRequestEnable)
            {
                Bluetooth.BluetoothAdapter.DefaultAdapter?.Enable();
                result = Result.Ok;
                Show("system: Bluetooth turned on");
            }
            else
            {
                Show("opened outside the app: " + intent.Action + " " + intent.Data);
            }
            if (caller == null || requestCode < 0) return;
            caller.Pause();
            caller.Stop();
            // The result comes before Restart and Start, as in FinishActivity. Android calls
            // OnActivityResult after those, just before OnResume.
            caller.ActivityResult(requestCode, result, null);
            caller.Restart();
            caller.Start();
            caller.Resume();
        }

        internal static void FinishActivity(Activity caller, int requestCode)
        {
            foreach (Activity a in Activities.Where(a => a.Caller == caller && a.RequestCode == requestCode && !a.Destroyed).ToList())
                FinishActivity(a);
        }

        /// <summary>Pause, stop, destroy; then the activity below gets its result, and is restarted when it is on top again.</summary>
        internal static void FinishActivity(Activity activity)
        {
            if (activity.Destroyed || !Activities.Contains(activity)) return;
            bool wasTop = Top == activity;
            if (activity.Created)
            {
                if (wasTop) activity.Pause();
                activity.Stop();
                activity.Destroy();
            }
            Activities.Remove(activity);
            foreach (Dialog d in Dialogs.Where(d => d.OwnerActivity == activity).ToList()) Dialogs.Remove(d);
            if (activity.Caller != null && activity.RequestCode >= 0)
                activity.Caller.PendingResults.Add((activity.RequestCode, activity.ResultCode, activity.ResultData));
            Activity top = Top;
            if (wasTop && top != null)
            {
                // Results go out before Restart, Start and Resume. Android delivers
                // OnActivityResult after OnRestart and OnStart, immediately before OnResume.
                foreach (var r in top.PendingResults.ToList())
                {
                    top.PendingResults.Remove(r);
                    top.ActivityResult(r.Code, r.Result, r.Data);
                }
                top.Restart();
                top.Start();
                top.Resume();
            }
        }

        /// <summary>Turns the screen: OnConfigurationChanged where the activity lists Orientation, else it is re-created.</summary>
        internal static void Rotate()
        {
            var config = Content.Res.Resources.Instance.Configuration;
            config.Orientation = config.Orientation == Content.Res.Orientation.Portrait ? Content.Res.Orientation.Landscape : Content.Res.Orientation.Portrait;
            Activity top = Top;
            if (top == null) return;
            ActivityAttribute attribute = AttributeOf(top.GetType());
            // Listing Orientation alone is enough here. On Android with a target API of 13 or
            // more, a turn also changes ScreenSize, so the activity is still re-created unless
            // ScreenSize is listed too.
            if (attribute != null && (attribute.ConfigurationChanges & Content.PM.ConfigChanges.Orientation) != 0)
            {
                top.OnConfigurationChanged(config);
                return;
            }
            top.Pause();
            top.Stop();
            top.Destroy();
            var again = (Activity)Activator.CreateInstance(top.GetType());
            again.Intent = top.Intent;
            again.Caller = top.Caller;
            again.RequestCode = top.RequestCode;
            Activities[Activities.IndexOf(top)] = again;
            foreach (Activity a in Activities.Where(a => a.Caller == top)) a.Caller = again;
            Launch(again);
        }

        /// <summary>Finishes every activity, top first, with its OnDestroy, and stops the services.</summary>
        internal static void ShutdownApp()
        {
            foreach (Activity a in Activities.AsEnumerable().Reverse().ToList())
            {
                if (a.Created && !a.Destroyed)
                {
                    if (a == Top) a.Pause();
                    a.Stop();
                    a.Destroy();
                }
            }
            Activities.Clear();
            foreach (Service s in Services.Values.ToList()) s.OnDestroy();
            Services.Clear();
            Dialogs.Clear();
        }
    }
}
