// Stand-in of the Android host (Mono.Android), not Android: Android.Widget and Android.Webkit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum LayoutRules { Below = 3, AlignParentTop = 10, AlignParentBottom = 12 }

    public class Toast : Java.Lang.Object
    {
        readonly string _text;
        Toast(string text) { _text = text; }
        /// <summary>
        /// Duration is ignored; Show prints the text at once instead of queueing a timed toast.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(Host.GetString(resId));
        public void Show() => Host.Show("toast: " + _text);
    }

    public class TextView : View
    {
        string _text = "";
        public TextView(Context context) : base(context) { }
        public TextView(Context context, Util.IAttributeSet attrs) : base(context) { }

        public event EventHandler<Text.AfterTextChangedEventArgs> AfterTextChanged;

        /// <summary>AfterTextChanged fires on every change, as on Android.</summary>
        public string Text
        {
            get => _text;
            set
            {
                string text = value ?? "";
                // Setting the same text returns here without raising AfterTextChanged; Android's
                // SetText notifies text watchers even when the text is unchanged.
                if (text == _text) return;
                _text = text;
                AfterTextChanged?.Invoke(this, new Text.AfterTextChangedEventArgs());
            }
        }
        public void SetText(int resId) => Text = Host.GetString(resId);
        /// <summary>
        /// The value is stored as given. Android's TextSize setter takes scaled pixels and its
        /// getter returns raw pixels, so the two differ there unless the scale is 1.
        /// </summary>
        public float TextSize { get; set; } = 14;
        public void SetTextColor(Color color) { }
        public void SetMaxLines(int maxLines) { }
        public void SetHorizontallyScrolling(bool whether) { }
        internal override string Describe() => "\"" + Text + "\"";
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }
        public EditText(Context context, Util.IAttributeSet attrs) : this(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, Util.IAttributeSet attrs) : this(context) { }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public bool IsChecked { get; }
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
        }

        bool _checked;
        public CompoundButton(Context context) : base(context) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>CheckedChange fires on every change, as on Android.</summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (value == _checked) return;
                _checked = value;
                if (value && Parent is RadioGroup group) group.Uncheck(this);
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action != MotionEventActions.Up || !Enabled) return true;
            // Toggling happens here, not in PerformClick, so calling PerformClick on a checkbox
            // fires Click without changing Checked. On Android, PerformClick itself toggles.
            if (!(this is RadioButton && Checked)) Checked = !Checked;
            PerformClick();
            return true;
        }

        internal override string Describe() => base.Describe() + (Checked ? " (checked)" : " (unchecked)");
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, Util.IAttributeSet attrs) : base(context) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, Util.IAttributeSet attrs) : base(context) { }
    }

    public class ImageView : View
    {
        public enum ScaleType { FitStart = 2, FitCenter = 3, Center = 5 }

        internal int ImageResource;
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, Util.IAttributeSet attrs) : base(context) { }
        public void SetImageResource(int resId) => ImageResource = resId;
        public void SetScaleType(ScaleType scaleType) { }
        internal override string Describe() => ImageResource == 0 ? "" : "(image " + Host.ResourceName("Drawable", ImageResource) + ")";
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, Util.IAttributeSet attrs) : this(context) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, Util.IAttributeSet attrs) : base(context) { }
        public bool Indeterminate { get; set; }
        /// <summary>
        /// Progress is stored unclamped; Android keeps it between 0 and Max.
        /// </summary>
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
        internal override string Describe() => Indeterminate ? "(spinning)" : "(" + Progress + "/" + Max + ")";
    }

    public class NumberPicker : LinearLayout
    {
        string[] _displayed;
        public NumberPicker(Context context) : base(context) { }
        public NumberPicker(Context context, Util.IAttributeSet attrs) : base(context) { }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        /// <summary>
        /// Value is stored as set, with no clamp or wrap. Value 15 with MaxValue 10 stays 15, where
        /// Android gives 10, or wraps when WrapSelectorWheel is on.
        /// </summary>
        public int Value { get; set; }
        public bool WrapSelectorWheel { get; set; }
        public void SetDisplayedValues(string[] values) => _displayed = values;
        internal override string Describe()
        {
            string shown = _displayed != null && Value - MinValue >= 0 && Value - MinValue < _displayed.Length ? " \"" + _displayed[Value - MinValue] + "\"" : "";
            return "(value " + Value + ", " + MinValue + ".." + MaxValue + ")" + shown;
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, Util.IAttributeSet attrs) : base(context) { }
        /// <summary>
        /// Vertical by default here, where Android's LinearLayout defaults to horizontal; the
        /// stacking layout inherited from ViewGroup reads neither value.
        /// </summary>
        public Orientation Orientation { get; set; } = Orientation.Vertical;

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        internal override ViewGroup.LayoutParams NewLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context) { }
        public RadioGroup(Context context, Util.IAttributeSet attrs) : base(context) { }

        /// <summary>Radio buttons in one group exclude each other.</summary>
        internal void Uncheck(CompoundButton except)
        {
            foreach (RadioButton rb in ChildViews.OfType<RadioButton>())
                if (rb != except) rb.Checked = false;
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, Util.IAttributeSet attrs) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            internal readonly Dictionary<LayoutRules, int> Rules = new Dictionary<LayoutRules, int>();
            public LayoutParams(int width, int height) : base(width, height) { }
            /// <summary>
            /// Rules are only stored; RelativeLayout keeps ViewGroup's top-to-bottom stacking,
            /// which does not read them.
            /// </summary>
            public void AddRule(LayoutRules verb, int anchor) => Rules[verb] = anchor;
            public void AddRule(LayoutRules verb) => Rules[verb] = -1;
        }

        internal override ViewGroup.LayoutParams NewLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
    }

    /// <summary>
    /// The inherited layout stacks children one below another; Android's FrameLayout places them
    /// over each other at the top left.
    /// </summary>
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, Util.IAttributeSet attrs) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        internal override ViewGroup.LayoutParams NewLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
    }

    public class TabWidget : LinearLayout
    {
        public TabWidget(Context context) : base(context) { Orientation = Orientation.Horizontal; }
        public TabWidget(Context context, Util.IAttributeSet attrs) : this(context) { }
        public int TabCount => ChildCount;
        public View GetChildTabViewAt(int index) => GetChildAt(index);
    }

    public class TabHost : FrameLayout
    {
        public class TabChangeEventArgs : EventArgs
        {
            public string TabId { get; }
            public TabChangeEventArgs(string tabId) { TabId = tabId; }
        }

        public class TabSpec : Java.Lang.Object
        {
            internal string Tag;
            internal View Indicator;
            internal int ContentId;
            public TabSpec SetIndicator(View view) { Indicator = view; return this; }
            public TabSpec SetIndicator(string label) { Indicator = new TextView(Host.Application) { Text = label }; return this; }
            public TabSpec SetContent(int viewId) { ContentId = viewId; return this; }
        }

        readonly List<TabSpec> _tabs = new List<TabSpec>();
        public TabHost(Context context) : base(context) { }
        public TabHost(Context context, Util.IAttributeSet attrs) : base(context) { }

        public event EventHandler<TabChangeEventArgs> TabChanged;

        public TabWidget TabWidget => (TabWidget)FindViewById(Android.Resource.Id.Tabs);
        public string CurrentTabTag { get; private set; }
        public View CurrentTabView => _tabs.FirstOrDefault(t => t.Tag == CurrentTabTag)?.Indicator;

        /// <summary>
        /// Does nothing here. Android's Setup looks up the tabs and tabcontent views and throws
        /// when tabs is missing; in this class, TabWidget finds the tabs view by id on each read.
        /// </summary>
        public void Setup() { }
        public TabSpec NewTabSpec(string tag) => new TabSpec { Tag = tag };

        public void AddTab(TabSpec spec)
        {
            _tabs.Add(spec);
            TabWidget.AddView(spec.Indicator);
            spec.Indicator.Click += (s, e) => SetCurrentTabByTag(spec.Tag);
            if (CurrentTabTag == null) Select(spec); else Hide(spec);
        }

        void Hide(TabSpec spec) { View content = FindViewById(spec.ContentId); if (content != null) content.Visibility = ViewStates.Gone; }

        void Select(TabSpec spec)
        {
            foreach (TabSpec t in _tabs) Hide(t);
            View content = FindViewById(spec.ContentId);
            if (content != null) content.Visibility = ViewStates.Visible;
            CurrentTabTag = spec.Tag;
        }

        public void SetCurrentTabByTag(string tag)
        {
            TabSpec spec = _tabs.FirstOrDefault(t => t.Tag == tag);
            if (spec == null || tag == CurrentTabTag) return;
            Select(spec);
            TabChanged?.Invoke(this, new TabChangeEventArgs(tag));
        }
    }

    public interface IAdapter { }
    public interface IListAdapter : IAdapter { }
    public interface IExpandableListAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool HasStableIds => false;
        public void NotifyDataSetChanged() => Changed?.Invoke();
        public void NotifyDataSetInvalidated() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        internal event Action Changed;
        public abstract int GroupCount { get; }
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract bool HasStableIds { get; }
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);
        public void NotifyDataSetChanged() => Changed?.Invoke();
        public void NotifyDataSetInvalidated() => Changed?.Invoke();
    }

    /// <summary>A list: its rows are made by the adapter, 48 px each, top to bottom.</summary>
    public abstract class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
        }

        internal bool Dirty = true;
        protected AdapterView(Context context) : base(context) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public int Count => RowCount;

        internal abstract int RowCount { get; }
        internal abstract View MakeRow(int position);
        internal virtual long RowId(int position) => position;

        internal void MarkDirty() => Dirty = true;

        /// <summary>Builds the shown rows (the first 30) from the adapter when it changed.</summary>
        internal void EnsureRows()
        {
            if (!Dirty) return;
            Dirty = false;
            RemoveAllViews();
            int n = Math.Min(RowCount, Host.MaxRows);
            for (int i = 0; i < n; i++) AddView(MakeRow(i));
            Activity activity = Context as Activity;
            if (activity != null) AttachActivity(activity);
            int y = 0;
            foreach (View row in ChildViews) y += row.Layout(Left, Top + y, Width, Host.RowHeight);
        }

        internal override IEnumerable<View> Children { get { EnsureRows(); return ChildViews; } }

        internal override int Layout(int left, int top, int width, int height)
        {
            EnsureRows();
            base.Layout(left, top, width, Math.Max(ChildViews.Count * Host.RowHeight, Host.RowHeight));
            int y = 0;
            foreach (View row in ChildViews) y += row.Layout(left, top + y, width, Host.RowHeight);
            return Height;
        }

        public int PointToPosition(int x, int y)
        {
            EnsureRows();
            // x is ignored and y counts from the list's top with no scrolling. With 48 px rows, y
            // = 100 gives 100 / 48 = 2. Any position below RowCount is returned, even beyond the
            // rows that EnsureRows built.
            int position = y < 0 ? -1 : y / Host.RowHeight;
            return position < RowCount ? position : -1;
        }

        internal virtual void TapRow(int position)
        {
            EnsureRows();
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, GetChildAt(position), position, RowId(position)));
        }
    }

    public abstract class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        internal override ViewGroup.LayoutParams NewLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
    }

    public class ListView : AbsListView
    {
        BaseAdapter _adapter;
        public ListView(Context context) : base(context) { }
        public ListView(Context context, Util.IAttributeSet attrs) : base(context) { }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set { _adapter = value; if (value != null) value.Changed += MarkDirty; MarkDirty(); }
        }

        internal override int RowCount => _adapter?.Count ?? 0;
        /// <summary>
        /// convertView is always null, so adapters never get a view to reuse, and EnsureRows makes
        /// fresh views for all built rows. Android passes recycled rows when it has them.
        /// </summary>
        internal override View MakeRow(int position) => _adapter.GetView(position, null, this);
        internal override long RowId(int position) => _adapter.GetItemId(position);
    }

    public class ExpandableListView : ListView
    {
        public class GroupClickEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public long Id { get; }
            public GroupClickEventArgs(bool handled, ExpandableListView parent, View clickedView, int groupPosition, long id)
            { Handled = handled; Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; Id = id; }
        }

        public class ChildClickEventArgs : EventArgs
        {
            public bool Handled { get; set; } = true;
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public int ChildPosition { get; }
            public long Id { get; }
            public ChildClickEventArgs(bool handled, ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id)
            { Handled = handled; Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; ChildPosition = childPosition; Id = id; }
        }

        public const long PackedPositionValueNull = 0x00000000FFFFFFFFL;
        BaseExpandableListAdapter _expandableAdapter;
        readonly HashSet<int> _expanded = new HashSet<int>();

        public ExpandableListView(Context context) : base(context) { }
        public ExpandableListView(Context context, Util.IAttributeSet attrs) : base(context) { }

        public event EventHandler<GroupClickEventArgs> GroupClick;
        public event EventHandler<ChildClickEventArgs> ChildClick;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            _expandableAdapter = (BaseExpandableListAdapter)adapter;
            _expandableAdapter.Changed += MarkDirty;
            MarkDirty();
        }

        public bool ExpandGroup(int groupPosition) { bool added = _expanded.Add(groupPosition); MarkDirty(); return added; }
        public bool CollapseGroup(int groupPosition) { bool removed = _expanded.Remove(groupPosition); MarkDirty(); return removed; }

        /// <summary>The flat list: each group, then its children when expanded.</summary>
        List<(int Group, int Child)> Flat()
        {
            var rows = new List<(int, int)>();
            if (_expandableAdapter == null) return rows;
            for (int g = 0; g < _expandableAdapter.GroupCount; g++)
            {
                rows.Add((g, -1));
                if (_expanded.Contains(g))
                    for (int c = 0; c < _expandableAdapter.GetChildrenCount(g); c++) rows.Add((g, c));
            }
            return rows;
        }

        internal override int RowCount => Flat().Count;

        internal override View MakeRow(int position)
        {
            var (g, c) = Flat()[position];
            return c < 0
                ? _expandableAdapter.GetGroupView(g, _expanded.Contains(g), null, this)
                : _expandableAdapter.GetChildView(g, c, c == _expandableAdapter.GetChildrenCount(g) - 1, null, this);
        }

        public long GetExpandableListPosition(int flatListPosition)
        {
            var flat = Flat();
            if (flatListPosition < 0 || flatListPosition >= flat.Count) return PackedPositionValueNull;
            var (g, c) = flat[flatListPosition];
            return c < 0 ? GetPackedPositionForGroup(g) : GetPackedPositionForChild(g, c);
        }

        public static long GetPackedPositionForGroup(int groupPosition) => ((long)groupPosition & 0x7FFFFFFF) << 32;
        public static long GetPackedPositionForChild(int groupPosition, int childPosition) =>
            unchecked((long)0x8000000000000000UL) | (((long)groupPosition & 0x7FFFFFFF) << 32) | ((long)childPosition & 0xFFFFFFFFL);
        public static int GetPackedPositionGroup(long packedPosition) =>
            packedPosition == PackedPositionValueNull ? -1 : (int)((packedPosition & 0x7FFFFFFF00000000L) >> 32);
        public static int GetPackedPositionChild(long packedPosition) =>
            packedPosition == PackedPositionValueNull || (packedPosition & unchecked((long)0x8000000000000000UL)) == 0 ? -1 : (int)(packedPosition & 0xFFFFFFFFL);

        /// <summary>A group row: GroupClick (Handled starts true), else the group opens or closes; a child row: ChildClick.</summary>
        internal override void TapRow(int position)
        {
            EnsureRows();
            var (g, c) = Flat()[position];
            View view = GetChildAt(position);
            if (c < 0)
            {
                var args = new GroupClickEventArgs(true, this, view, g, _expandableAdapter.GetGroupId(g));
                bool handled = false;
                if (GroupClick != null) { GroupClick(this, args); handled = args.Handled; }
                if (!handled) { if (!CollapseGroup(g)) ExpandGroup(g); }
            }
            else
            {
                var args = new ChildClickEventArgs(true, this, view, g, c, _expandableAdapter.GetChildId(g, c));
                ChildClick?.Invoke(this, args);
            }
        }
    }

}

namespace Android.Webkit
{
    public class WebView : View
    {
        readonly List<string> _history = new List<string>();
        public WebView(Context context) : base(context) { }
        public WebView(Context context, Util.IAttributeSet attrs) : base(context) { }

        /// <summary>Loads a file:///android_asset/ page from the app's Assets folder.</summary>
        public void LoadUrl(string url) => _history.Add(url);
        public bool CanGoBack() => _history.Count > 1;
        /// <summary>
        /// With no history this throws ArgumentOutOfRangeException, and with one entry it clears
        /// the page. Android's GoBack does nothing when CanGoBack is false.
        /// </summary>
        public void GoBack() => _history.RemoveAt(_history.Count - 1);

        internal override string Describe()
        {
            if (_history.Count == 0) return "";
            string url = _history[_history.Count - 1];
            string path = Host.AssetFile(url.Replace("file:///android_asset/", ""));
            string text = File.Exists(path) ? Regex.Replace(Regex.Replace(File.ReadAllText(path), "<[^>]+>", " "), @"\s+", " ").Trim() : "page not found";
            return "(" + url + ") \"" + text + "\"";
        }
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        /// <summary>
        /// Takes Path.GetExtension of the whole string, so a query or fragment stays in the result:
        /// "a.pdf?x=1" gives "pdf?x=1". Android strips them and gives "pdf".
        /// </summary>
        public static string GetFileExtensionFromUrl(string url) => System.IO.Path.GetExtension(url).TrimStart('.');
        /// <summary>
        /// Only apk is known and every other extension gives null, unlike Android's full MIME
        /// table.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension) => extension == "apk" ? "application/vnd.android.package-archive" : null;
    }
}
