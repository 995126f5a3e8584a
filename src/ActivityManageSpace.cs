using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Graphics;

namespace CyclopsLoggerAndroid
{
    [Activity(Label = "My Activity")]
    public class ActivityManageSpace : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Finishes inside OnCreate, so launching this activity shows nothing and returns
            // immediately.
            Finish();
        }
    }
}
