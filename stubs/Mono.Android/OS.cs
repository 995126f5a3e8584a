// Stand-in of the Android host (Mono.Android), not Android: Android.OS.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public static class Build
    {
        public static string Manufacturer => "Stand-in";
        public static string Model => "Android host stand-in";
    }

    /// <summary>The main looper: one thread running a queue of work.</summary>
    public class Looper : Java.Lang.Object
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        internal Thread Thread { get; }

        public static Looper MainLooper { get; internal set; }

        internal Looper()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        internal bool IsCurrent => Thread.CurrentThread == Thread;

        internal void Post(Action action)
        {
            try { _queue.Add(action); }
            catch (InvalidOperationException) { }
        }

        internal void Quit() => _queue.CompleteAdding();

        /// <summary>Runs the action on the looper and waits for it (at once when already on it).</summary>
        internal T Invoke<T>(Func<T> func)
        {
            if (IsCurrent || _queue.IsAddingCompleted) return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        /// <summary>Waits until the queue has run everything posted so far, and what that posted in turn.</summary>
        internal void Drain()
        {
            for (int i = 0; i < 10 && !IsCurrent; i++)
            {
                Invoke(() => 0);
                if (_queue.Count == 0) break;
            }
        }

        void Loop()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine("E/AndroidRuntime: " + e); }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        public Handler() : this(Looper.MainLooper) { }
        public Handler(Looper looper) { _looper = looper; }
        /// <summary>
        /// Returns true even when the looper has quit and the action is dropped; Android's Post
        /// returns false then.
        /// </summary>
        public bool Post(Action action) { _looper.Post(action); return true; }
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Host.StorageFolder(null));
        /// <summary>
        /// Always true here; on Android this is true only when the app holds all-files access.
        /// </summary>
        public static bool IsExternalStorageManager => true;
    }

    /// <summary>Free space of the storage folder, or of a storage of ANDROID_STORAGE_MB when that is set.</summary>
    public class StatFs : Java.Lang.Object
    {
        public StatFs(string path)
        {
            long free = new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
            string mb = System.Environment.GetEnvironmentVariable("ANDROID_STORAGE_MB");
            if (!string.IsNullOrEmpty(mb))
            {
                long used = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                free = Math.Max(0, Math.Min(free, long.Parse(mb) * 1024 * 1024 - used));
            }
            AvailableBlocks = (int)(free / BlockSize);
        }
        public int BlockSize => 4096;
        public int AvailableBlocks { get; }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        internal long[] Timings;
        /// <summary>
        /// The repeat index is dropped; on Android a repeat of 0 or more loops the waveform from
        /// that index.
        /// </summary>
        public static VibrationEffect CreateWaveform(long[] timings, int repeat) => new VibrationEffect { Timings = timings };
    }

    public class Vibrator : Java.Lang.Object
    {
        public bool HasVibrator => true;
        public void Vibrate(VibrationEffect effect) =>
            Host.Show("vibration: " + string.Join(",", effect.Timings) + " ms");
    }

    public abstract class AsyncTask : Java.Lang.Object
    {
        protected virtual void OnPreExecute() { }
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params);
        protected virtual void OnPostExecute(Java.Lang.Object result) { }

        /// <summary>
        /// A task may be executed again here, while Android throws IllegalStateException when
        /// Execute is called on a task that is running or finished.
        /// </summary>
        public AsyncTask Execute(params Java.Lang.Object[] @params)
        {
            Host.RunOnUi(() =>
            {
                OnPreExecute();
                System.Threading.Tasks.Task.Run(() =>
                {
                    Java.Lang.Object result = DoInBackground(@params);
                    Looper.MainLooper.Post(() => OnPostExecute(result));
                });
            });
            return this;
        }
    }
}
