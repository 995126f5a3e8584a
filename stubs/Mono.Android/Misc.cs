// Stand-in of the Android host (Mono.Android), not Android: Android.Util, Android.Runtime, Android.Net,
// Android.Provider, Android.Media, Android.Text and Xamarin.InAppBilling.
using System;
using Android.App;
using Android.Content;

namespace Android.Util
{
    public interface IAttributeSet { }

    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density => Host.Density;
    }

    public static class TypedValue
    {
        /// <summary>
        /// Every unit but Px is multiplied by Density here, so Sp ignores the user's font scale.
        /// Android scales Sp by the scaled density and also converts Pt, In and Mm.
        /// </summary>
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) =>
            unit == ComplexUnitType.Px ? value : value * metrics.Density;
    }

    /// <summary>Writes level/tag: message lines to standard error.</summary>
    public static class Log
    {
        /// <summary>
        /// Each call prints to standard error and returns 0. Android's Log methods return the
        /// number of bytes written to the log.
        /// </summary>
        static int Write(string level, string tag, string message) { Console.Error.WriteLine(level + "/" + tag + ": " + message); return 0; }
        public static int Debug(string tag, string message) => Write("D", tag, message);
        public static int Info(string tag, string message) => Write("I", tag, message);
        public static int Warn(string tag, string message) => Write("W", tag, message);
        public static int Error(string tag, string message) => Write("E", tag, message);
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;
        Uri(string text) { _text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageAppAllFilesAccessPermission = "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION";
    }
}

namespace Android.Media
{
    public class MediaScannerConnection : Java.Lang.Object
    {
        public interface IOnScanCompletedListener { void OnScanCompleted(string path, Net.Uri uri); }

        /// <summary>Nothing indexes media here: each file is reported scanned at once.</summary>
        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            foreach (string path in paths) callback?.OnScanCompleted(path, Net.Uri.Parse("file://" + path));
        }
    }
}

namespace Android.Text
{
    public class AfterTextChangedEventArgs : EventArgs { }
}

namespace Xamarin.InAppBilling
{
    public static class Resource
    {
        public static class String
        {
            public static int library_name;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Hands the app's resource ids to the libraries' Resource classes.</summary>
        public static void UpdateIdValues() => Host.ResourceClass?.GetMethod("UpdateIdValues")?.Invoke(null, null);
    }
}
