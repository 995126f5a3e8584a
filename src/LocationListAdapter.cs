using System.Collections.ObjectModel;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace CyclopsLoggerAndroid
{
    class LocationListAdapter : BaseAdapter
    {
        private ObservableCollection<Location> _siteList;
        private Context _context;
        private LayoutInflater _inflater;

        /// <summary>
        /// The collection is held by reference, not copied, so Count and GetView always see its
        /// current contents.
        /// </summary>
        public LocationListAdapter(Context context, ObservableCollection<Location> SiteList)
        {
            _siteList = SiteList;
            _context = context;
            _inflater = LayoutInflater.From(_context);
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return -1;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                // Reuse a recycled row when one is given. The list view attaches the row itself,
                // so attachToRoot is false.
                convertView = _inflater.Inflate(Resource.Layout.listSiteRow, parent, false);
            }

            string text = _siteList[position].Name;
            // Distance is shown only while the GPS fix is valid, e.g. "Jetty  (124m)" in whole
            // metres.
            if (StaticData.GPSValid)
            {
                text = text + "  (" + _siteList[position].DistanceTo(StaticData.LastGPSLocation.Latitude, StaticData.LastGPSLocation.Longitude).ToString("F0");
                text += "m)";
            }
            convertView.FindViewById<TextView>(Resource.Id.textView2).Text = text;
            return convertView;
        }

        public override int Count
        {
            get { return _siteList.Count; }
        }
    }
}
