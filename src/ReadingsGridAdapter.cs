/*
 * Supplies row views for an Android list of temperature readings, reading them straight from the
 * shared StaticData.ReadingsList. GetView either returns a column-heading image, when header mode
 * is on, or fills a reused or newly inflated row layout: each text cell gets its text from
 * GenViewText and is shown or hidden by the displayed-column flags. GenViewText converts each
 * stored temperature from the reading's own unit into the selected view unit before formatting it.
 * Changing the units or the header height calls NotifyDataSetChanged so rows are rebuilt, while
 * ShowHeader and SetVisibility only store their value until the next GetView.
 */
using System;

using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Globalization;

using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Item lookups return placeholders, so rows are built only by GetView, from the position
    /// index.
    /// </summary>
    class ReadingsGridAdapter : BaseAdapter<string>
    {

        readonly Context _context;
        /// <summary>
        /// When true, GetView returns heading images instead of reading rows.
        /// </summary>
        private Boolean _showHeader;
        /// <summary>
        /// Target unit for every displayed temperature; the constructor sets it to C.
        /// </summary>
        private TemperatureUnits.UnitTypes _viewUnits;
        readonly LayoutInflater _inflater;

        /// <summary>
        /// Sets the units used when displaying temperatures
        /// </summary>
        public TemperatureUnits.UnitTypes ViewInUnits
        {
            // Notifying makes the list call GetView again, so visible rows are reconverted into
            // the new unit.
            set { _viewUnits = value; NotifyDataSetChanged(); }
            get { return _viewUnits; }
        }

        public void ShowHeader(Boolean value)
        {
            // No refresh is requested here, so the change shows only when rows are next built.
            _showHeader = value;
        }

        /// <summary>
        /// Class that exposes list of temperature readings.  This class notifies consumers when the list changes.
        /// </summary>
        public class temperatureList : List<TemperatureReading>
        {
            /// <summary>
            /// Because `new` hides List.Add instead of overriding it, ListChanged fires only when
            /// Add is called through a temperatureList reference; calls made through a
            /// List&lt;TemperatureReading&gt; or IList reference skip the event.
            /// </summary>
            new public void Add(TemperatureReading value)
            {
                base.Add(value);
                if (ListChanged != null)
                    ListChanged();

            }

            /// <summary>
            /// Raises ListChanged even when the list was already empty; like Add, it is bypassed
            /// when called through a base-type reference.
            /// </summary>
            new public void Clear()
            {
                base.Clear();
                if (ListChanged != null)
                    ListChanged();
            }

            /// <summary>
            /// Carries no arguments, so subscribers have to re-read the list to see what changed.
            /// </summary>
            public event Action ListChanged;
        }


        /// <summary>
        /// Height in pixels given to each heading image's layout parameters in GetColumnHeading.
        /// </summary>
        int _headerImageHeight = 30;
        /// <summary>
        /// By default only the instant column is shown, and NewestFirst is clear, so rows run
        /// oldest first.
        /// </summary>
        SavedSettings.DisplayedColumnsFlags _displayedColumns = SavedSettings.DisplayedColumnsFlags.Instant;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="c">The Android activity that will use this adapter</param>
        /// <param name="objects">Not used; the adapter displays the readings held in StaticData.ReadingsList.</param>
        public ReadingsGridAdapter(Context c, ObservableCollection<TemperatureReading> objects)
        {
            _context = c;
            // The inflater is fetched once here and reused for every row GetView inflates.
            _inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
            _viewUnits = TemperatureUnits.UnitTypes.C;
        }

        public override Int32 Count
        {
            // The row count comes from the shared static list, not from the constructor's
            // collection, and the same count is used in header mode.
            get { return StaticData.ReadingsList.Count; }
        }

        /// <summary>
        /// GetItem, GetItemId and the indexer return null or -1; row content is resolved in GetView
        /// from the position alone.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return -1;
        }

        public override string this[int index]
        {
            get { return null; }
        }

        /// <summary>
        /// Selects which text GenViewText produces; GetView requests every value except HasGPS.
        /// </summary>
        enum ColumnNames { Time, Instant, Peak, Average, Valley, HasGPS, HasNotes, Emissivity, WindowComp, Location, Background };

        /// <summary>
        /// Row must be a valid index into StaticData.ReadingsList, already reversed by GetView when
        /// NewestFirst is set.
        /// </summary>
        private string GenViewText(int Row, ColumnNames Column)
        {

            string Text = "";
            TemperatureReading tempEntry = StaticData.ReadingsList[Row];
            // Month and day keep the current culture's order and separators; only the year is
            // stripped below.
            string DateTimeFormat = DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            // remove year
            DateTimeFormat = DateTimeFormat.Replace("/y", "");
            DateTimeFormat = DateTimeFormat.Replace("y/", "");
            DateTimeFormat = DateTimeFormat.Replace("-y", "");
            DateTimeFormat = DateTimeFormat.Replace("y-", "");
            // The earlier replacements drop a separator next to a single y; this one removes the
            // y's left over. For example, "M/d/yyyy" becomes "M/dyyy" and then "M/d", and
            // "yyyy-MM-dd" becomes "yyyMM-dd" and then "MM-dd".
            DateTimeFormat = DateTimeFormat.Replace("y", "");

            switch (Column)
            {
                case ColumnNames.Time:
                    // Appends 24-hour time, so a reading might show as "3/7 14:05:09".
                    Text = tempEntry.ReadingTime.ToString(DateTimeFormat + " H:mm:ss");
                    break;
                case ColumnNames.Instant:
                    // Temperatures are stored in the reading's own unit and converted on every
                    // display; F1 gives one decimal using the current culture's separator.
                    double TransientTemp = TemperatureUnits.Convert(tempEntry.ReadingTemperature, tempEntry.TemperatureUnit, _viewUnits);
                    Text = TransientTemp.ToString("F1");
                    break;
                case ColumnNames.Average:
                    double AverageTemp = TemperatureUnits.Convert(tempEntry.AverageTemperature, tempEntry.TemperatureUnit, _viewUnits);
                    Text = AverageTemp.ToString("F1");
                    break;
                case ColumnNames.HasGPS:
                    Text = tempEntry.hasGpsLocation ? "✓" : "";
                    break;
                case ColumnNames.HasNotes:
                    // Only an empty-string note counts as no note, so the check mark is shown for
                    // any other value.
                    Text = tempEntry.Notes != "" ? "✓" : "";
                    break;
                case ColumnNames.Location:
                    Text = tempEntry.LocationName;
                    break;
                case ColumnNames.Peak:
                    double peakTemp = TemperatureUnits.Convert(tempEntry.MaxTemperature, tempEntry.TemperatureUnit, _viewUnits);
                    Text = peakTemp.ToString("F1");
                    break;
                case ColumnNames.Valley:
                    double valleyTemp = TemperatureUnits.Convert(tempEntry.MinTemperature, tempEntry.TemperatureUnit, _viewUnits);
                    Text = valleyTemp.ToString("F1");
                    break;
                case ColumnNames.Background:
                    // Background temperature is converted and shown as a whole number only when
                    // compensation is on; otherwise the cell is blank.
                    if (tempEntry.BackgroundCompEnabled)
                    {
                        double bkgrd = TemperatureUnits.Convert(tempEntry.BackgroundTemp, tempEntry.TemperatureUnit, _viewUnits);
                        Text = bkgrd.ToString("F0");
                    }
                    else
                    {
                        Text = "";
                    }
                    break;
                case ColumnNames.Emissivity:
                    // Emissivity is unitless, so it is shown to three decimals without conversion.
                    Text = (tempEntry.Emissivity).ToString("F3");
                    break;
                case ColumnNames.WindowComp:
                    // A disabled window compensation shows "---", whereas a disabled background
                    // shows an empty cell.
                    if (tempEntry.WindowCompEnabled)
                    {
                        Text = (tempEntry.WindowComp).ToString("F3");
                    }
                    else
                        Text = "---";
                    break;
                default:
                    Text = "";
                    break;

            }

            return Text;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Android recycles views as you scroll
            // If there is an existing view, grab it. If not, create a new view using the layout we use in this application
            if (_showHeader)
            {
                // Header mode ignores convertView and builds a new image view on every call.
                return GetColumnHeading(position);
            }

            if (convertView == null)
            {
                // attachToRoot is false because the list attaches the returned view itself.
                convertView = _inflater.Inflate(Resource.Layout.ReadingEntryView, parent, false);
            }

            // alternate background color
            if ((position & 1) == 0)
                convertView.SetBackgroundColor(Color.Argb(70, 160, 160, 230));
            else
                convertView.SetBackgroundColor(Color.Transparent);

            // The striping above used the on-screen position; from here on, position is the data
            // index. With 5 readings and NewestFirst set, screen row 0 maps to index 4 and is
            // numbered 5.
            if ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.NewestFirst) != 0)
                position = (StaticData.ReadingsList.Count - 1) - position;

            TextView NumberTextView = convertView.FindViewById<TextView>(Resource.Id.tableNumber);
            // Shows the 1-based data index, so the numbers count down when NewestFirst is set.
            NumberTextView.Text = (position + 1).ToString();

            TextView TimeDateTextView = convertView.FindViewById<TextView>(Resource.Id.tableTime);
            TimeDateTextView.Text = GenViewText(position, ColumnNames.Time);
            // Text is set even for hidden cells; Gone also removes the cell from the layout, so
            // the visible columns close up.
            TimeDateTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.DateTime) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView InstantTemperatureTextView = convertView.FindViewById<TextView>(Resource.Id.tableInstant);
            InstantTemperatureTextView.Text = GenViewText(position, ColumnNames.Instant);
            InstantTemperatureTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Instant) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView AverageTemperatureTextView = convertView.FindViewById<TextView>(Resource.Id.tableAverage);
            AverageTemperatureTextView.Text = GenViewText(position, ColumnNames.Average);
            AverageTemperatureTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Average) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView MaxTemperatureTextView = convertView.FindViewById<TextView>(Resource.Id.tableMax);
            MaxTemperatureTextView.Text = GenViewText(position, ColumnNames.Peak);
            MaxTemperatureTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Max) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView MinTemperatureTextView = convertView.FindViewById<TextView>(Resource.Id.tableMin);
            MinTemperatureTextView.Text = GenViewText(position, ColumnNames.Valley);
            MinTemperatureTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Min) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            // This isn't really useful because this value is not stored in the reading.
            TextView UnitsTextView = convertView.FindViewById<TextView>(Resource.Id.tableUnits);
            // The units cell is hidden whatever the column flags say.
            UnitsTextView.Visibility = ViewStates.Gone;

            TextView HasNotesTextView = convertView.FindViewById<TextView>(Resource.Id.tableNotes);
            HasNotesTextView.Text = GenViewText(position, ColumnNames.HasNotes);
            HasNotesTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Notes) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView EmissivityValueTextView = convertView.FindViewById<TextView>(Resource.Id.tableEmissivity);
            EmissivityValueTextView.Text = GenViewText(position, ColumnNames.Emissivity);
            EmissivityValueTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Emissivity) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView WindowCompensationTextView = convertView.FindViewById<TextView>(Resource.Id.tableWindow);
            WindowCompensationTextView.Text = GenViewText(position, ColumnNames.WindowComp);
            WindowCompensationTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Window) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView LocationTextView = convertView.FindViewById<TextView>(Resource.Id.tableLocation);
            LocationTextView.Text = GenViewText(position, ColumnNames.Location);
            LocationTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Location) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            TextView BackgroundCompEnabledTextView = convertView.FindViewById<TextView>(Resource.Id.tableBackground);
            BackgroundCompEnabledTextView.Text = GenViewText(position, ColumnNames.Background);
            BackgroundCompEnabledTextView.Visibility = ((_displayedColumns & SavedSettings.DisplayedColumnsFlags.Background) != 0) ?
                ViewStates.Visible : ViewStates.Gone;

            return convertView;
        }

        // this sets which columns are displayed.
        internal void SetVisibility(SavedSettings.DisplayedColumnsFlags displayedColumns)
        {
            // Like ShowHeader, this does not notify the list, so the new columns apply only to
            // rows built afterwards.
            _displayedColumns = displayedColumns;
        }

        public void SetHeaderImageHeight(int PixelHeight)
        {
            _headerImageHeight = PixelHeight;
            // Notifying rebuilds the heading images so they pick up the new height.
            NotifyDataSetChanged();
        }

        private View GetColumnHeading(int index)
        {
            var outerLayout = new LinearLayout(_context);
            var imageView = new ImageView(_context);
            imageView.SetScaleType(ImageView.ScaleType.FitStart);
            // Indexes 0 to 3 each get a heading drawable; any other index gets a gray image with
            // no picture.
            switch (index)
            {
                case 0: imageView.SetImageResource(Resource.Drawable.time_column_header); break;
                case 1: imageView.SetImageResource(Resource.Drawable.current_column_header); break;
                case 2: imageView.SetImageResource(Resource.Drawable.maxtemp_column_header); break;
                case 3: imageView.SetImageResource(Resource.Drawable.average_column_header); break;
            }
            imageView.SetBackgroundColor(Color.Gray);
            // Width fills the parent and height is the pixel value from SetHeaderImageHeight,
            // which defaults to 30.
            imageView.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, _headerImageHeight);
            return imageView;
        }

    }
}
