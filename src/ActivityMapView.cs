using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace CyclopsLoggerAndroid
{
    [Activity(Label = "ActivityMapView")]
    public class ActivityMapView : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Only inflates the WebView layout. Nothing is loaded into it here.
            SetContentView(Resource.Layout.WebView);
        }
    }
}
