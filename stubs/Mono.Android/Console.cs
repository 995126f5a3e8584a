// Stand-in of the Android host (Mono.Android), not Android: the host API (start the app, the screen
// console's commands, the screen as text, shut down) used by the launcher and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public static class AndroidHost
    {
        static readonly TimeSpan LineLife = TimeSpan.FromSeconds(4);
        static Menu _openSubMenu;

        /// <summary>True once an expect has failed since the start.</summary>
        public static bool ExpectFailed { get; private set; }

        /// <summary>Starts the app's launcher activity (the one whose [Activity] says MainLauncher = true).</summary>
        public static void Start(Assembly app)
        {
            Looper.MainLooper?.Quit();
            // The app waits for instrument answers with Thread.Sleep on pool threads. A phone's pool starts with a
            // thread for each of its 8 cores; with this machine's fewer, a Bluetooth read would wait about a second
            // for the pool to grow, longer than the app allows between an instrument's answers.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 8), Math.Max(ports, 8));
            Bluetooth.BluetoothAdapter.Reset();
            Locations.LocationManager.Reset();
            Host.Reset(app);
            ExpectFailed = false;
            _openSubMenu = null;
            Looper.MainLooper = new Looper();
            Type launcher = app.GetTypes().First(t => Host.AttributeOf(t)?.MainLauncher == true);
            Host.StartActivity(null, new Intent(Host.Application, launcher), -1);
            Settle();
        }

        /// <summary>Finishes all activities with their OnDestroy and stops the services.</summary>
        public static void Shutdown()
        {
            if (Looper.MainLooper == null) return;
            Settle();
            Looper.MainLooper.Invoke(() => { Host.ShutdownApp(); return 0; });
            Looper.MainLooper.Quit();
            Looper.MainLooper = null;
        }

        static void Settle() => Looper.MainLooper.Drain();

        static T OnUi<T>(Func<T> func) => Looper.MainLooper.Invoke(func);

        /// <summary>Runs one console command and returns what it prints (the screen, after most commands).</summary>
        public static string Command(string line)
        {
            string[] words = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                    return "";
                case "expect":
                    return Expect(rest);
                case "screen":
                    Settle();
                    return Screen();
                case "quit":
                    Shutdown();
                    return "";
            }
            string error = OnUi(() => Run(words, rest));
            Settle();
            return error ?? Screen();
        }

        static string Expect(string text)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            string screen;
            do
            {
                Settle();
                screen = Screen();
                if (screen.Contains(text)) return screen;
                Thread.Sleep(100);
            } while (DateTime.UtcNow < end);
            ExpectFailed = true;
            return screen + "expect failed: " + text + "\n";
        }

        /// <summary>Runs a command on the UI thread; returns an error text, or null.</summary>
        static string Run(string[] words, string rest)
        {
            Activity top = Host.Top;
            if (top == null) return "no activity\n";
            Layout(top);
            switch (words[0])
            {
                case "tap":
                {
                    if (words.Length == 3 && Find(words[1]) is AdapterView list && int.TryParse(words[2], out int row))
                    {
                        if (row < 0 || row >= list.ChildCount) return "no row " + row + "\n";
                        list.TapRow(row);
                        return null;
                    }
                    Dialog dialog = Host.ShownDialogs.LastOrDefault();
                    if (dialog != null)
                    {
                        // buttons in screen order (neutral, negative, positive); two with one text: the positive one
                        int b = dialog.Buttons.FindLastIndex(x => x.Text == rest);
                        if (b >= 0) { dialog.Press(b); return null; }
                        int i = dialog.Items == null ? -1 : Array.IndexOf(dialog.Items, rest);
                        if (i >= 0) { dialog.PickItem(i); return null; }
                    }
                    // With a dialog shown, a view of the activity behind it can still be found and
                    // tapped here. On Android a shown dialog keeps touches from reaching the
                    // activity beneath it.
                    View view = Find(rest);
                    if (view == null) return "no view " + rest + "\n";
                    // the touch goes to the innermost view that takes it, as on Android
                    float x = view.Width / 2f, y = view.Height / 2f;
                    while (view != null && !view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, x, y))) view = view.Parent as View;
                    view?.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, x, y));
                    return null;
                }
                case "press":
                case "release":
                {
                    View view = Find(rest);
                    if (view == null) return "no view " + rest + "\n";
                    var action = words[0] == "press" ? MotionEventActions.Down : MotionEventActions.Up;
                    view.DispatchTouchEvent(new MotionEvent(action, view.Width / 2f, view.Height / 2f));
                    return null;
                }
                case "type":
                {
                    if (words.Length < 2 || !(Find(words[1]) is TextView view)) return "no text view " + (words.Length > 1 ? words[1] : "") + "\n";
                    view.Text = rest.Substring(words[1].Length).Trim();
                    return null;
                }
                case "pick":
                {
                    if (words.Length != 3 || !(Find(words[1]) is NumberPicker picker)) return "no number picker\n";
                    picker.Value = Math.Max(picker.MinValue, Math.Min(picker.MaxValue, int.Parse(words[2])));
                    return null;
                }
                case "swipe":
                {
                    if (words.Length != 3 || !(Find(words[1]) is AdapterView list)) return "no list\n";
                    float y = int.Parse(words[2]) * Host.RowHeight + Host.RowHeight / 2f;
                    float from = list.Width * 0.1f, to = from + list.Width * 0.6f;
                    list.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, from, y));
                    for (int step = 1; step <= 6; step++)
                        list.DispatchTouchEvent(new MotionEvent(MotionEventActions.Move, from + (to - from) * step / 6, y));
                    list.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, to, y));
                    return null;
                }
                case "menu":
                    return MenuCommand(top, rest);
                case "back":
                {
                    Dialog dialog = Host.ShownDialogs.LastOrDefault();
                    if (dialog != null)
                    {
                        if (dialog.Cancelable) dialog.Dismiss();
                        return null;
                    }
                    top.OnBackPressed();
                    return null;
                }
                case "rotate":
                    Host.Rotate();
                    return null;
                case "gps":
                    Locations.LocationManager.Fix(double.Parse(words[1], CultureInfo.InvariantCulture),
                        double.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                    return null;
                default:
                    return "unknown command: " + words[0] + "\n";
            }
        }

        static string MenuCommand(Activity top, string rest)
        {
            Menu menu = top.OptionsMenu;
            if (menu == null) return "no options menu\n";
            top.OnPrepareOptionsMenu(menu);
            var sb = new StringBuilder();
            if (rest.Length == 0)
            {
                _openSubMenu = null;
                ListMenu(sb, menu);
                return sb.ToString();
            }
            MenuItem item = FindItem(_openSubMenu, rest) ?? FindItem(menu, rest);
            if (item == null) return "no menu item " + rest + "\n";
            top.OnOptionsItemSelected(item);
            _openSubMenu = item.Sub;
            if (item.Sub == null) return null;
            ListMenu(sb, item.Sub);
            return sb.ToString();
        }

        static MenuItem FindItem(Menu menu, string key)
        {
            if (menu == null) return null;
            foreach (MenuItem item in menu.Items.Where(i => i.IsVisible))
            {
                if (Host.ResourceName("Id", item.ItemId) == key || item.TitleFormatted == key) return item;
                MenuItem found = FindItem(item.Sub, key);
                if (found != null) return found;
            }
            return null;
        }

        static void ListMenu(StringBuilder sb, Menu menu)
        {
            foreach (MenuItem item in menu.Items.Where(i => i.IsVisible))
                sb.Append("  ").Append(Host.ResourceName("Id", item.ItemId)).Append(" \"").Append(item.TitleFormatted).Append('"')
                  .Append(item.Checkable ? (item.IsChecked ? " (checked)" : " (unchecked)") : "")
                  .Append(item.HasSubMenu ? " >" : "").Append('\n');
        }

        static void Layout(Activity top)
        {
            int y = 0;
            if (top.ActionBar.CustomView != null && !top.ActionBar.Hidden) y = top.ActionBar.CustomView.Layout(0, 0, Host.ScreenWidth, -1);
            top.ContentView?.Layout(0, y, Host.ScreenWidth, Host.ScreenHeight - y);
            foreach (Dialog d in Host.ShownDialogs) d.ContentView?.Layout(0, 0, Host.ScreenWidth * 9 / 10, -1);
        }

        /// <summary>The shown views in screen order: the top dialog's first, then the activity's, then its action bar's.</summary>
        static List<View> Shown(Activity top)
        {
            var views = new List<View>();
            void Walk(View v)
            {
                if (v == null || v.Visibility != ViewStates.Visible) return;
                views.Add(v);
                foreach (View c in v.Children) Walk(c);
            }
            if (!top.ActionBar.Hidden && top.ActionBar.ShowCustom) Walk(top.ActionBar.CustomView);
            Walk(top.ContentView);
            foreach (Dialog d in Host.ShownDialogs) Walk(d.ContentView);
            return views;
        }

        static View Find(string key)
        {
            Activity top = Host.Top;
            List<View> views = Shown(top);
            if (key.StartsWith("[") && key.EndsWith("]") && int.TryParse(key.Trim('[', ']'), out int n))
                return n >= 1 && n <= views.Count ? views[n - 1] : null;
            if (int.TryParse(key, out n)) return n >= 1 && n <= views.Count ? views[n - 1] : null;
            // a view in the top dialog first, then the rest of the screen
            views.Reverse();
            return views.FirstOrDefault(v => v.Id != -1 && Name(v.Id) == key)
                ?? views.FirstOrDefault(v => v.Tag != null && v.Tag.ToString() == key);
        }

        static string Name(int id)
        {
            if (id == Android.Resource.Id.TabHost) return "tabhost";
            if (id == Android.Resource.Id.Tabs) return "tabs";
            if (id == Android.Resource.Id.TabContent) return "tabcontent";
            return Host.ResourceName("Id", id);
        }

        /// <summary>The screen as text.</summary>
        public static string Screen() => OnUi(() =>
        {
            var sb = new StringBuilder();
            Activity top = Host.Top;
            if (top == null) return "(no activity)\n";
            Layout(top);
            sb.Append("== ").Append(top.GetType().Name).Append(" ==\n");
            if (!top.ActionBar.Hidden)
            {
                if (top.ActionBar.ShowCustom && top.ActionBar.CustomView != null) sb.Append("action bar: (custom view)\n");
                else if (top.ActionBar.ShowTitle) sb.Append("action bar: ").Append(top.ActionBar.Title ?? Host.AttributeOf(top.GetType())?.Label).Append('\n');
            }
            var numbers = Shown(top).Select((v, i) => (v, i + 1)).ToDictionary(p => p.v, p => p.Item2);
            void Print(View v, int depth)
            {
                if (v == null || v.Visibility != ViewStates.Visible) return;
                sb.Append(' ', depth * 2).Append('[').Append(numbers[v]).Append("] ");
                if (v.Id != -1) sb.Append(Name(v.Id)).Append(' ');
                if (v.Tag != null) sb.Append('#').Append(v.Tag).Append(' ');
                sb.Append(v.GetType().Name);
                string d = v.Describe();
                if (d.Length > 0) sb.Append(' ').Append(d);
                if (v.GetType().Assembly != typeof(View).Assembly)
                {
                    var canvas = new Canvas();
                    v.Draw(canvas);
                    sb.Append(" drawn: ").Append(string.Join(" | ", canvas.Texts)).Append(" (").Append(canvas.Lines).Append(" lines, ")
                      .Append(canvas.Points).Append(" points)");
                }
                sb.Append('\n');
                foreach (View c in v.Children) Print(c, depth + 1);
            }
            if (!top.ActionBar.Hidden && top.ActionBar.ShowCustom) Print(top.ActionBar.CustomView, 1);
            Print(top.ContentView, 0);
            foreach (Dialog dialog in Host.ShownDialogs)
            {
                sb.Append("-- dialog");
                if (dialog.TitleText != null) sb.Append(": ").Append(dialog.TitleText);
                sb.Append(" --\n");
                if (dialog.MessageText != null) sb.Append(dialog.MessageText).Append('\n');
                if (dialog is ProgressDialog pd)
                    sb.Append(pd.Style == ProgressDialogStyle.Horizontal && !pd.Indeterminate ? "progress " + pd.Progress + "/" + pd.Max : "(spinning)").Append('\n');
                Print(dialog.ContentView, 1);
                if (dialog.Items != null)
                    for (int i = 0; i < dialog.Items.Length; i++) sb.Append("  item: ").Append(dialog.Items[i]).Append('\n');
                if (dialog.Buttons.Count > 0) sb.Append("  buttons: ").Append(string.Join(" ", dialog.Buttons.Select(b => "[" + b.Text + "]"))).Append('\n');
            }
            lock (Host.Lines)
            {
                foreach (var n in Host.Notifications)
                    sb.Append("notification ").Append(n.Key).Append(": ").Append(n.Value.Title).Append(" - ").Append(n.Value.Text).Append('\n');
                DateTime now = DateTime.UtcNow;
                foreach (var l in Host.Lines) sb.Append(l.Text).Append('\n');
                Host.Lines.RemoveAll(l => now - l.Time > LineLife);
            }
            return sb.ToString();
        });
    }
}
