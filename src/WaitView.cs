using Android.Content;
using Android.Widget;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Wait spinner shown by the device list while it scans for devices.
    /// </summary>
    class WaitView : ProgressBar
    {
        public WaitView(Context context) :
            base(context)
        {
            Indeterminate = true;
        }
    }
}
