// Stand-in of the Android host (Mono.Android), not Android: Android.Views.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum WindowFeatures { NoTitle = 1, ActionBar = 8 }
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }
    public enum Keycode { Enter = 66, Back = 4 }
    public enum KeyEventActions { Down = 0, Up = 1 }

    public class Window : Java.Lang.Object
    {
        internal WindowManagerFlags Flags;
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class MotionEvent : Java.Lang.Object
    {
        readonly float _x, _y;
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action;
        internal MotionEvent(MotionEventActions action, float x, float y) { Action = action; _x = x; _y = y; }
        public float GetX() => _x;
        public float GetY() => _y;
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
    }

    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View _view;
        internal ViewPropertyAnimator(View view) { _view = view; }
        /// <summary>
        /// Duration is ignored and each value is set at once, so Start does nothing; Android
        /// animates to the value over the duration.
        /// </summary>
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public ViewPropertyAnimator TranslationY(float value) { _view.TranslationY = value; return this; }
        public ViewPropertyAnimator TranslationX(float value) { _view.TranslationX = value; return this; }
        public ViewPropertyAnimator Alpha(float value) { _view.Alpha = value; return this; }
        public void Start() { }
    }

    public class View : Java.Lang.Object
    {
        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        public class TouchEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
            public MotionEvent Event { get; }
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
        }

        public class KeyEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
            public Keycode KeyCode { get; }
            public KeyEvent Event { get; }
            public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e) { Handled = handled; KeyCode = keyCode; Event = e; }
        }

        IOnClickListener _clickListener;
        IOnTouchListener _touchListener;
        int _width, _height;

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public Java.Lang.Object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Focusable { get; set; }
        public bool KeepScreenOn { get; set; }
        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public float Alpha { get; set; } = 1;
        public float Rotation { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Padding is always 0 here, while Android returns the padding set by the layout or by
        /// SetPadding.
        /// </summary>
        public int PaddingLeft => 0;
        public int PaddingRight => 0;
        public int PaddingTop => 0;
        public int PaddingBottom => 0;
        public Content.Res.Resources Resources => Content.Res.Resources.Instance;
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int Width => _width;
        public int Height => _height;
        public int Left { get; private set; }
        public int Top { get; private set; }
        /// <summary>
        /// A new Binder is made on each read; Android returns the window's one token, or null while
        /// the view is detached.
        /// </summary>
        public IBinder WindowToken => new Binder();
        internal Color BackgroundColor;

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<KeyEventArgs> KeyPress;

        public View(Context context) { Context = context; }
        public View(Context context, Util.IAttributeSet attrs) : this(context) { }
        public View(Context context, Util.IAttributeSet attrs, int defStyle) : this(context) { }

        public void SetOnClickListener(IOnClickListener listener) => _clickListener = listener;
        public void SetOnTouchListener(IOnTouchListener listener) => _touchListener = listener;
        public bool PerformClick()
        {
            if (Click == null && _clickListener == null) return false;
            Click?.Invoke(this, EventArgs.Empty);
            _clickListener?.OnClick(this);
            return true;
        }
        public void CancelLongPress() { }

        /// <summary>Touch handlers first (Handled starts true, as in Xamarin); the view's own OnTouchEvent only when they did not handle it.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            // The touch listener runs even when Enabled is false; Android calls it only for an
            // enabled view.
            if (_touchListener != null && _touchListener.OnTouch(this, e)) return true;
            if (Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled) return true;
            }
            return OnTouchEvent(e);
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            // An Up clicks without a preceding Down, and even when Enabled is false; on Android a
            // disabled view consumes the touch without clicking.
            if (e.Action == MotionEventActions.Up) return PerformClick();
            return Click != null || _clickListener != null;
        }

        internal bool DispatchKey(Keycode code)
        {
            if (KeyPress == null) return false;
            var args = new KeyEventArgs(true, code, new KeyEvent(KeyEventActions.Down, code));
            KeyPress(this, args);
            return args.Handled;
        }

        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        public void SetBackgroundResource(int resId) { }
        public void SetBackgroundDrawable(Graphics.Drawables.Drawable drawable) { }
        public Graphics.Drawables.Drawable Background { get; set; }
        public void SetVisibility(ViewStates visibility) => Visibility = visibility;
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);
        public void Invalidate() { }
        public void PostInvalidate() { }
        public bool Post(Action action) { Looper.MainLooper.Post(action); return true; }

        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        internal void Draw(Canvas canvas) => OnDraw(canvas);

        /// <summary>Lays the view out on the stand-in's screen geometry: full width, rows of 48 px.</summary>
        internal virtual int Layout(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            SetSize(width, height < 0 ? Host.RowHeight : height);
            return _height;
        }

        internal void SetSize(int width, int height)
        {
            if (width == _width && height == _height) return;
            int oldw = _width, oldh = _height;
            _width = width;
            _height = height;
            OnSizeChanged(width, height, oldw, oldh);
        }

        internal virtual void AttachActivity(Activity activity) { }

        public View FindViewById(int id) => Find(v => v.Id == id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        /// <summary>
        /// Tags match by their ToString text, so a string tag matches any object that prints the
        /// same, and a null tag throws NullReferenceException. Android compares with Equals and
        /// returns null for a null tag.
        /// </summary>
        public View FindViewWithTag(Java.Lang.Object tag) => Find(v => v.Tag != null && Equals(v.Tag.ToString(), tag.ToString()));

        internal virtual View Find(Func<View, bool> match) => match(this) ? this : null;
        internal virtual IEnumerable<View> Children => Enumerable.Empty<View>();

        /// <summary>What the screen console prints for this view, after its id and type.</summary>
        internal virtual string Describe() => "";
    }

    public interface IViewParent { }

    public class ViewGroup : View, IViewParent
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public int Width { get; set; }
            public int Height { get; set; }
            public LayoutParams(int width, int height) { Width = width; Height = height; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
        }

        internal readonly List<View> ChildViews = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, Util.IAttributeSet attrs) : base(context) { }

        public int ChildCount => ChildViews.Count;
        public View GetChildAt(int index) => index >= 0 && index < ChildViews.Count ? ChildViews[index] : null;
        public virtual void AddView(View child) => AddView(child, ChildViews.Count);
        public void AddView(View child, ViewGroup.LayoutParams layoutParams) { child.LayoutParameters = layoutParams; AddView(child); }
        /// <summary>
        /// No parent check is made, so a child already in another group is added a second time;
        /// Android throws IllegalStateException. On Android an index of -1 means append, but here
        /// Math.Min(-1, count) gives -1 and Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public virtual void AddView(View child, int index)
        {
            // Params of another type are replaced by MatchParent by WrapContent, so a width or
            // height passed to AddView is lost. Android converts such params and keeps their
            // sizes.
            if (child.LayoutParameters == null || child.LayoutParameters.GetType() != NewLayoutParams().GetType())
                child.LayoutParameters = NewLayoutParams();
            child.Parent = this;
            ChildViews.Insert(Math.Min(index, ChildViews.Count), child);
        }
        public void RemoveAllViews() { foreach (View c in ChildViews) c.Parent = null; ChildViews.Clear(); }

        /// <summary>The LayoutParams type that this group gives its children.</summary>
        internal virtual LayoutParams NewLayoutParams() => new MarginLayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);

        internal override IEnumerable<View> Children => ChildViews;

        internal override View Find(Func<View, bool> match)
        {
            if (match(this)) return this;
            foreach (View child in Children.ToList())
            {
                View found = child.Find(match);
                if (found != null) return found;
            }
            return null;
        }

        internal override int Layout(int left, int top, int width, int height)
        {
            int y = 0;
            foreach (View child in Children.ToList())
                if (child.Visibility != ViewStates.Gone) y += child.Layout(left, top + y, width, -1);
            return base.Layout(left, top, width, height < 0 ? Math.Max(y, Host.RowHeight) : height);
        }

        internal override void AttachActivity(Activity activity)
        {
            foreach (View child in Children.ToList()) child.AttachActivity(activity);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context _context;

        internal LayoutInflater(Context context) { _context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            XElement xml = XDocument.Load(Host.ResourceFile("Layout", resource, "layout", ".axml", ".xml")).Root;
            View view = Build(xml);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            // When attachToRoot is false, root is not used at all; Android still uses it to make
            // the view's layout params from the XML.
            return view;
        }

        View Build(XElement element)
        {
            Type type = Host.ViewType(element.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, _context);
            // Only the id, tag, visibility, text, checked and orientation attributes are read;
            // sizes, margins, colours and all other attributes are ignored.
            string id = (string)element.Attribute(AndroidNs + "id");
            if (id == "@android:id/tabhost") view.Id = Android.Resource.Id.TabHost;
            else if (id == "@android:id/tabs") view.Id = Android.Resource.Id.Tabs;
            else if (id == "@android:id/tabcontent") view.Id = Android.Resource.Id.TabContent;
            else if (id != null) view.Id = Host.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            string tag = (string)element.Attribute(AndroidNs + "tag");
            if (tag != null) view.Tag = tag;
            string visibility = (string)element.Attribute(AndroidNs + "visibility");
            if (visibility == "gone") view.Visibility = ViewStates.Gone;
            if (visibility == "invisible") view.Visibility = ViewStates.Invisible;
            string text = (string)element.Attribute(AndroidNs + "text");
            if (text != null && view is TextView tv)
                tv.Text = text.StartsWith("@string/") ? Host.GetString(Host.ResourceId("String", text.Substring(8))) : text;
            if ((string)element.Attribute(AndroidNs + "checked") == "true" && view is CompoundButton cb) cb.Checked = true;
            if ((string)element.Attribute(AndroidNs + "orientation") == "horizontal" && view is LinearLayout ll)
                ll.Orientation = Orientation.Horizontal;
            if (view is ViewGroup group)
                foreach (XElement child in element.Elements()) group.AddView(Build(child));
            return view;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        bool HasSubMenu { get; }
        ISubMenu SubMenu { get; }
        bool IsChecked { get; }
        bool IsVisible { get; }
        string TitleFormatted { get; }
        IMenuItem SetChecked(bool value);
        IMenuItem SetVisible(bool value);
        IMenuItem SetIcon(int resId);
        IMenuItem SetTitle(string title);
    }

    public interface IMenu
    {
        int Size();
        IMenuItem GetItem(int index);
        IMenuItem FindItem(int id);
    }

    public interface ISubMenu : IMenu { }

    internal class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }
        public string TitleFormatted { get; set; }
        public bool Checkable { get; set; }
        public bool IsChecked { get; set; }
        public bool IsVisible { get; set; } = true;
        public Menu Sub;
        public bool HasSubMenu => Sub != null;
        public ISubMenu SubMenu => Sub;
        public IMenuItem SetChecked(bool value) { IsChecked = value; return this; }
        public IMenuItem SetVisible(bool value) { IsVisible = value; return this; }
        public IMenuItem SetIcon(int resId) => this;
        public IMenuItem SetTitle(string title) { TitleFormatted = title; return this; }
    }

    internal class Menu : Java.Lang.Object, ISubMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();
        public int Size() => Items.Count;
        public IMenuItem GetItem(int index) => Items[index];
        public IMenuItem FindItem(int id)
        {
            foreach (MenuItem item in Items)
            {
                if (item.ItemId == id) return item;
                IMenuItem found = item.Sub?.FindItem(id);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public void Inflate(int menuRes, IMenu menu)
        {
            string path = Host.ResourceFile("Menu", menuRes, "menu", ".xml") ?? Host.ResourceFile("Layout", menuRes, "layout", ".xml");
            Fill((Menu)menu, XDocument.Load(path).Root);
        }

        static void Fill(Menu menu, XElement element)
        {
            foreach (XElement e in element.Elements("item"))
            {
                string id = (string)e.Attribute(AndroidNs + "id");
                string title = (string)e.Attribute(AndroidNs + "title") ?? "";
                var item = new MenuItem
                {
                    ItemId = id == null ? 0 : Host.ResourceId("Id", id.Substring(id.IndexOf('/') + 1)),
                    TitleFormatted = title.StartsWith("@string/") ? Host.GetString(Host.ResourceId("String", title.Substring(8))) : title,
                    Checkable = (string)e.Attribute(AndroidNs + "checkable") == "true",
                    IsChecked = (string)e.Attribute(AndroidNs + "checked") == "true",
                    IsVisible = (string)e.Attribute(AndroidNs + "visible") != "false",
                };
                XElement sub = e.Element("menu");
                if (sub != null) Fill(item.Sub = new Menu(), sub);
                menu.Items.Add(item);
            }
            // Group items are added after all of the element's own items, so item A, then a group
            // holding B, then item C give A, C, B. Android keeps the XML order A, B, C.
            foreach (XElement group in element.Elements("group")) Fill(menu, group);
        }
    }

    public class ScaleGestureDetector : Java.Lang.Object
    {
        public interface IOnScaleGestureListener { bool OnScale(ScaleGestureDetector detector); }

        public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
        {
            public virtual bool OnScale(ScaleGestureDetector detector) => false;
        }

        /// <summary>
        /// The listener is never kept or called, so OnScale never runs and every span reads 0.
        /// </summary>
        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { }
        public bool IsInProgress => false;
        public float CurrentSpanX => 0;
        public float CurrentSpanY => 0;
        public float PreviousSpanX => 0;
        public float PreviousSpanY => 0;
        public bool OnTouchEvent(MotionEvent e) => false;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcDialogAlert = 0x01080027;
        }

        public static class Id
        {
            public const int TabHost = 0x01020012;
            public const int Tabs = 0x01020013;
            public const int TabContent = 0x01020011;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
        }
    }
}
