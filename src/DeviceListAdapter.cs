/*
 * Backs the DeviceList ListView with a public list of Bluetooth devices that DeviceList fills and
 * clears directly. A row counts as a Cyclops when the device name contains "cyclo" in any case.
 * Such rows are shown in white with the Cyclops icon, other named devices in gray, and unnamed
 * devices by address in slate gray.
 */
using Android.Widget;
using Android.Content;
using Android.Bluetooth;
using Android.Views;
using Android.Graphics;

namespace CyclopsLoggerAndroid
{
    class DeviceListAdapter : BaseAdapter
    {
        public System.Collections.Generic.List<BluetoothDevice> DeviceList;
        Context _context;

        public DeviceListAdapter(Context context)
        {
            _context = context;
            DeviceList = new System.Collections.Generic.List<BluetoothDevice>();
        }

        /// <summary>
        /// A null name counts as not a Cyclops. A name such as "CYCLOPS 100" matches because the
        /// comparison is made in lower case.
        /// </summary>
        public bool IsDeviceCyclops(int index)
        {
            if ((index < 0) || (index > DeviceList.Count))
                return false;

            if (DeviceList[index].Name == null)
                return false;

            else
                return (DeviceList[index].Name.ToLower().Contains("cyclo"));
        }

        public override int Count
        {
            get { return DeviceList.Count; }
        }

        /// <summary>
        /// Callers read DeviceList directly instead of going through this method, so it returns no
        /// item.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        /// <summary>
        /// A row's id is its position, so ids change whenever the list is cleared and refilled.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Rows are recycled through convertView, so every branch sets both the icon and the text
        /// colour to avoid carrying over a previous row's look.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
                convertView = LayoutInflater.FromContext(_context).Inflate(Resource.Layout.DeviceList_entry, parent, false);

            ImageView imgIcon = (ImageView)convertView.FindViewById(Resource.Id.deviceIcon);
            TextView txt = (TextView)convertView.FindViewById(Resource.Id.devicename);

            if (DeviceList[position].Name != null)
            {
                if (IsDeviceCyclops(position))
                {
                    imgIcon.SetImageResource(Resource.Drawable.cyclopsconnected);
                    txt.SetTextColor(Color.White);
                }
                else
                {
                    imgIcon.SetImageResource(Resource.Drawable.bluetooth);
                    txt.SetTextColor(Color.Gray);
                }
                txt.Text = DeviceList[position].Name;
            }
            else
            {
                imgIcon.SetImageResource(Resource.Drawable.unknown);
                txt.Text = DeviceList[position].Address;
                txt.SetTextColor(Color.SlateGray);
            }

            return convertView;
        }
    }
}
