// Stand-in of the Android host (Mono.Android), not Android: Android.Content and its Res/PM parts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public enum Bind { AutoCreate = 1 }

    public enum ActivityFlags { ClearTop = 0x4000000, SingleTop = 0x20000000, NewTask = 0x10000000, NoHistory = 0x40000000 }

    public abstract class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string VibratorService = "vibrator";
        public const string InputMethodService = "input_method";

        public virtual Res.Resources Resources => Res.Resources.Instance;
        public virtual Context ApplicationContext => Host.Application;
        public string PackageName => Host.Manifest.Attribute("package")?.Value ?? "";
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public Java.IO.File FilesDir => new Java.IO.File(Host.StorageFolder("files"));

        public virtual Java.Lang.Object GetSystemService(string name) => Host.SystemService(this, name);
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Host.Receivers) Host.Receivers.Add((receiver, filter, this));
            // Always null here; Android returns the last sticky broadcast matching the filter, if
            // any.
            return null;
        }
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Host.Receivers) Host.Receivers.RemoveAll(r => r.Receiver == receiver);
        }
        public virtual void StartActivity(Intent intent) => Host.StartActivity(this as Activity, intent, -1);
        public ComponentName StartService(Intent service) { Host.StartService(service); return service.Component; }
        public bool BindService(Intent service, IServiceConnection connection, Bind flags) => Host.BindService(service, connection);
        public void UnbindService(IServiceConnection connection) => Host.UnbindService(connection);
        /// <summary>
        /// Every permission reads as granted; Android answers Denied for a dangerous permission the
        /// user has not granted.
        /// </summary>
        public PM.Permission CheckSelfPermission(string permission) => PM.Permission.Granted;
        public string GetString(int id) => Resources.GetString(id);
    }

    public class ContextWrapper : Context { }

    public class ComponentName : Java.Lang.Object
    {
        public string ClassName { get; }
        public ComponentName(string className) { ClassName = className; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public List<string> Actions { get; } = new List<string>();
        public IntentFilter(string action) { Actions.Add(action); }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public string Action { get; set; }
        public Type ActivityType { get; }
        public Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public ComponentName Component => ActivityType == null ? null : new ComponentName(ActivityType.FullName);

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { ActivityType = type; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetDataAndType(Net.Uri data, string type) { Data = data; Type = type; return this; }

        public Intent PutExtra(string name, string value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, byte[] value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { _extras[name] = value; return this; }

        T Get<T>(string name, T defaultValue) => _extras.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
        public string GetStringExtra(string name) => Get<string>(name, null);
        public bool GetBooleanExtra(string name, bool defaultValue) => Get(name, defaultValue);
        public int GetIntExtra(string name, int defaultValue) => Get(name, defaultValue);
        public byte[] GetByteArrayExtra(string name) => Get<byte[]>(name, null);
        public Java.Lang.Object GetParcelableExtra(string name) => Get<Java.Lang.Object>(name, null);
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// Orientation stays Portrait unless code sets it; on Android it follows the screen.
        /// </summary>
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();
        public Configuration Configuration { get; } = new Configuration();
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

        public string GetString(int id) => Host.GetString(id);
        /// <summary>
        /// Formats with .NET composite placeholders such as {0}; Android's resource strings use
        /// Java specifiers such as %1$s, which string.Format leaves untouched.
        /// </summary>
        public string GetString(int id, params object[] args) => string.Format(Host.GetString(id), args);
        public Graphics.Drawables.Drawable GetDrawable(int id) => Host.GetDrawable(id);
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum PackageInfoFlags { None = 0 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, Nosensor = 5 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    [Flags]
    public enum ConfigChanges { Keyboard = 0x10, KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Both arguments are ignored and the host manifest is read whatever package is named;
        /// Android throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            return new PackageInfo
            {
                VersionName = Host.Manifest.Attribute(android + "versionName")?.Value,
                VersionCode = int.Parse(Host.Manifest.Attribute(android + "versionCode")?.Value ?? "0"),
            };
        }
    }
}
