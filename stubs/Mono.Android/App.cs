// Stand-in of the Android host (Mono.Android), not Android: Android.App.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public bool ExcludeFromRecents { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public bool HardwareAccelerated { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    public class Application : ContextWrapper { }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public virtual void OnTaskRemoved(Intent rootIntent) { }
        public abstract IBinder OnBind(Intent intent);
        public virtual bool OnUnbind(Intent intent) => false;
        public void StopSelf() => Host.StopService(this);
    }

    public class Activity : ContextWrapper
    {
        internal int RequestCode = -1;
        internal Activity Caller;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal readonly List<(int Code, Result Result, Intent Data)> PendingResults = new List<(int, Result, Intent)>();
        internal View ContentView;
        internal Menu OptionsMenu;
        internal bool Created, Destroyed;

        public Intent Intent { get; set; }
        public ActionBar ActionBar { get; } = new ActionBar();
        public Window Window { get; } = new Window();
        public bool IsFinishing { get; private set; }
        public MenuInflater MenuInflater => new MenuInflater();
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public string Title { get => ActionBar.Title; set => ActionBar.Title = value; }
        public override Content.Res.Resources Resources => Content.Res.Resources.Instance;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnConfigurationChanged(Content.Res.Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        // Lifecycle calls made by the host on the UI thread.
        internal void Create() { Created = true; OnCreate(null); }
        internal void Start() => OnStart();
        internal void Restart() => OnRestart();
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Stop() => OnStop();
        internal void Destroy() { Destroyed = true; OnDestroy(); }
        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public bool RequestWindowFeature(WindowFeatures feature) { ActionBar.Hidden = feature == WindowFeatures.NoTitle; return true; }
        public void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));
        public void SetContentView(View view) { ContentView = view; view.AttachActivity(this); }
        public View FindViewById(int id) => ContentView?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public void RunOnUiThread(Action action) => Host.RunOnUi(action);
        public void StartActivityForResult(Intent intent, int requestCode) => Host.StartActivity(this, intent, requestCode);
        public void SetResult(Result resultCode) { ResultCode = resultCode; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        public void Finish() { IsFinishing = true; Host.Post(() => Host.FinishActivity(this)); }
        public void FinishActivity(int requestCode) => Host.Post(() => Host.FinishActivity(this, requestCode));
        /// <summary>
        /// Every requested permission comes back granted, on a later pass of the host, with no
        /// prompt shown; on Android the user sees a dialog and may deny.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode) =>
            Host.Post(() => OnRequestPermissionsResult(requestCode, permissions,
                Array.ConvertAll(permissions, p => Content.PM.Permission.Granted)));
    }

    public class ActionBar : Java.Lang.Object
    {
        internal bool Hidden, ShowTitle = true, ShowCustom;
        internal View CustomView;
        public string Title { get; set; }
        /// <summary>
        /// This, SetDisplayShowHomeEnabled and SetBackgroundDrawable below store nothing in this
        /// stub, while on Android they change how the action bar looks.
        /// </summary>
        public void SetDisplayUseLogoEnabled(bool enabled) { }
        public void SetDisplayShowHomeEnabled(bool enabled) { }
        public void SetDisplayShowTitleEnabled(bool enabled) => ShowTitle = enabled;
        public void SetDisplayShowCustomEnabled(bool enabled) => ShowCustom = enabled;
        public void SetBackgroundDrawable(Graphics.Drawables.Drawable drawable) { }
        public void SetCustomView(int resId) => CustomView = new LayoutInflater(Host.Application).Inflate(resId, null);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; }
        public DialogClickEventArgs(int which) { Which = which; }
    }

    public class Dialog : Java.Lang.Object
    {
        internal string TitleText, MessageText;
        internal View ContentView;
        internal string[] Items;
        internal EventHandler<DialogClickEventArgs> ItemHandler;
        internal readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler, int Which)> Buttons =
            new List<(string, EventHandler<DialogClickEventArgs>, int)>();
        internal bool Cancelable = true;
        protected readonly Context Context;
        internal Activity OwnerActivity => Context as Activity;

        public Dialog(Context context) { Context = context; }
        public bool IsShowing { get; private set; }
        public Window Window { get; } = new Window();

        public void SetTitle(int resId) => TitleText = Host.GetString(resId);
        public void SetTitle(string title) => TitleText = title;
        public void SetMessage(string message) => MessageText = message;
        public void SetMessage(int resId) => MessageText = Host.GetString(resId);
        /// <summary>
        /// Both SetIcon overloads and SetCanceledOnTouchOutside ignore their argument here; Android
        /// shows the icon and, when asked, cancels the dialog on a touch outside it.
        /// </summary>
        public void SetIcon(int resId) { }
        public void SetIcon(Graphics.Drawables.Drawable icon) { }
        public void SetCancelable(bool cancelable) => Cancelable = cancelable;
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public virtual void Show() => Host.RunOnUi(() => { if (!IsShowing) { IsShowing = true; Host.ShowDialog(this); ContentView?.AttachActivity(Context as Activity); } });
        public void Dismiss() => Host.RunOnUi(() => { IsShowing = false; Host.DismissDialog(this); });
        public void Cancel() => Dismiss();

        /// <summary>A button runs its handler, then the dialog closes.</summary>
        internal void Press(int index)
        {
            var button = Buttons[index];
            button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
            Dismiss();
        }

        internal void PickItem(int index)
        {
            ItemHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
        }
    }

    public class AlertDialog : Dialog
    {
        public AlertDialog(Context context) : base(context) { }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog;
            public Builder(Context context) { _dialog = new AlertDialog(context); }

            public Builder SetTitle(int resId) { _dialog.SetTitle(resId); return this; }
            public Builder SetTitle(string title) { _dialog.SetTitle(title); return this; }
            /// <summary>
            /// The icon is dropped here; Android's builder puts it in the dialog's title.
            /// </summary>
            public Builder SetIcon(int resId) => this;
            public Builder SetIcon(Graphics.Drawables.Drawable icon) => this;
            public Builder SetMessage(int resId) { _dialog.SetMessage(resId); return this; }
            public Builder SetMessage(string message) { _dialog.SetMessage(message); return this; }
            public Builder SetView(View view) { _dialog.ContentView = view; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Items = items;
                _dialog.ItemHandler = handler;
                return this;
            }
            Builder Button(string text, EventHandler<DialogClickEventArgs> handler, int which)
            {
                _dialog.Buttons.RemoveAll(b => b.Which == which);
                _dialog.Buttons.Add((text, handler, which));
                _dialog.Buttons.Sort((a, b) => a.Which.CompareTo(b.Which));
                return this;
            }
            public Builder SetPositiveButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(Host.GetString(resId), handler, -1);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, handler, -1);
            public Builder SetNegativeButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(Host.GetString(resId), handler, -2);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, handler, -2);
            public Builder SetNeutralButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(Host.GetString(resId), handler, -3);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, handler, -3);
            /// <summary>
            /// Every call hands back the one dialog the builder made at construction, so later
            /// builder calls still change it; Android's builder makes a new dialog on each Create
            /// or Show.
            /// </summary>
            public AlertDialog Create() => _dialog;
            public AlertDialog Show() { _dialog.Show(); return _dialog; }
        }
    }

    public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

    public class ProgressDialog : AlertDialog
    {
        internal ProgressDialogStyle Style;
        public ProgressDialog(Context context) : base(context) { }
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
        public bool Indeterminate { get; set; }
        public void SetProgressStyle(ProgressDialogStyle style) => Style = style;
    }

    public enum NotificationImportance { Default = 3, High = 4, Low = 2 }
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>
        /// The arguments are dropped, so the returned object refers to no activity; on Android it
        /// wraps the intent and launches it when sent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// Id, name and importance are dropped, and CreateNotificationChannel below registers
        /// nothing; on Android the channel's settings govern how its notifications appear.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text;

        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();
            /// <summary>
            /// Context and channel id are ignored, as are the icon, ongoing, auto-cancel, content
            /// intent and time setters; only title and text reach the notification, whereas Android
            /// keeps them all.
            /// </summary>
            public Builder(Context context, string channelId) { }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            public Builder SetWhen(long when) => this;
            public Notification Build() => _notification;
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();
        public static NotificationManager FromContext(Context context) => Instance;
        public void CreateNotificationChannel(NotificationChannel channel) { }
        public void Notify(int id, Notification notification) => Host.Notify(id, notification);
        public void Cancel(int id) => Host.Notify(id, null);
        public void CancelAll() => Host.CancelNotifications();
    }
}
