/*
 * Shows a dialog-themed activity whose whole content is the Test layout resource; it has no other
 * logic.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Android.OS;

namespace CyclopsLoggerAndroid {
    [Activity(Label = "My Activity", Theme = "@android:style/Theme.Dialog")]
    public class TestActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Test);
        }
    }
}
