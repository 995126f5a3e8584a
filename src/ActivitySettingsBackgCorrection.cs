using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Dialog for editing the active device's background correction; every edit is written straight
    /// to StaticData.ActiveCyclops, so there is no separate save or cancel step.
    /// </summary>
    [Activity(Label = "@string/actBackgroundTitle", Theme = "@android:style/Theme.DeviceDefault.Dialog",  ExcludeFromRecents = true)]
    public class ActivityBackgroundCorrection : Activity
    {
        TextView backgroundEntry;
        TextView emissEntry;
        TextView windowEntry;
        CheckBox enabledCheck;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
           

            SetContentView(Resource.Layout.BackgroundCorrectionSettings);

            // The device is held statically, so this handler keeps the activity reachable until it
            // is removed again (OK button or OnDestroy).
            StaticData.ActiveCyclops.NewTriggerReading += ActiveCyclops_NewTriggerReading;

            ((TextView)FindViewById(Resource.Id.txtInstantReadingVal)).Text =  StaticData.ReadingsProcessor.ReadingInstant.ToString("F1");

            // The stored background temperature is in the device's unit; it is shown in the
            // display unit and converted back on every edit.
            double backgroundTempDisplay = StaticData.ActiveCyclops.BackgroundTemperature;
            backgroundTempDisplay = TemperatureUnits.Convert(backgroundTempDisplay, StaticData.ActiveCyclops.TemperatureUnit, StaticData.DisplayTUnit);


            backgroundEntry = (TextView)FindViewById(Resource.Id.txtBackgetmp);
            emissEntry = (TextView)FindViewById(Resource.Id.txtEmissivity);
            windowEntry = (TextView)FindViewById(Resource.Id.txtWindow);
            enabledCheck = (CheckBox)FindViewById(Resource.Id.chkBackgEnabled);

            backgroundEntry.Text = backgroundTempDisplay.ToString("F1");
            emissEntry.Text = StaticData.ActiveCyclops.BackgroundEmissivity.ToString("F2");
            windowEntry.Text = StaticData.ActiveCyclops.BackgroundWindow.ToString("F2");
            enabledCheck.Checked = StaticData.ActiveCyclops.BackgroundCorrectionEnabled;

            // The text handlers are attached only after the fields are filled in. Setting Text
            // fires AfterTextChanged, so attaching them earlier would write the just-loaded values
            // back to the device.
            backgroundEntry.AfterTextChanged += backgroundEntry_AfterTextChanged;
            emissEntry.AfterTextChanged += emissEntry_AfterTextChanged;

            windowEntry.AfterTextChanged += windowEntry_AfterTextChanged;
            enabledCheck.CheckedChange += enabledCheck_CheckedChange;


            ((ImageButton)FindViewById(Resource.Id.imageTakeReading)).Click += ActivityBackgroundCorrection_Click;

            if (StaticData.ActiveCyclops.SupportsCommands)
            {
                ((TextView)FindViewById(Resource.Id.txtBackgNoExt)).Visibility = ViewStates.Gone;
            }

            ((Button)FindViewById(Resource.Id.btnOK)).Click += (s, e) =>
            {
                // Removed here as well as in OnDestroy; removing a handler twice from a C# event
                // does nothing, so both paths can run.
                StaticData.ActiveCyclops.NewTriggerReading -= ActiveCyclops_NewTriggerReading;
                Finish();

            };
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            StaticData.ActiveCyclops.NewTriggerReading -= ActiveCyclops_NewTriggerReading;
        }

        void ActiveCyclops_NewTriggerReading(double Reading, CyclopsDevice.MeasurementTypes Measurment, CyclopsDevice.DataModes DataMode)
        {
            // The reading event may be raised off the UI thread, and views may only be touched on
            // the UI thread.
            RunOnUiThread(() =>
            {
                ((TextView)FindViewById(Resource.Id.txtInstantReadingVal)).Text = TemperatureUnits.Convert(Reading, StaticData.ActiveCyclops.TemperatureUnit, StaticData.DisplayTUnit).ToString("f1");
            });
        }

        void enabledCheck_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            StaticData.ActiveCyclops.BackgroundCorrectionEnabled = e.IsChecked;
        }

        void windowEntry_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            string sWindow = windowEntry.Text;
            double dWindow = 0;
            // Text that does not parse, such as an empty field or a lone "-", leaves the stored
            // value unchanged. Parsing follows the current culture.
            if (Double.TryParse(sWindow, out dWindow))
            {
                StaticData.ActiveCyclops.BackgroundWindow = dWindow;
            }
        }

        void emissEntry_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            String sEmiss = emissEntry.Text;
            double dEmiss = 0;
            if (Double.TryParse(sEmiss, out dEmiss))
            {
                StaticData.ActiveCyclops.BackgroundEmissivity = dEmiss;
            }
        }

        void ActivityBackgroundCorrection_Click(object sender, EventArgs e)
        {
            // Takes the current instant reading as the new background value.
            StaticData.ActiveCyclops.BackgroundTemperature = TemperatureUnits.Convert(StaticData.ReadingsProcessor.ReadingInstant, StaticData.DisplayTUnit, StaticData.ActiveCyclops.TemperatureUnit);
            backgroundEntry.Text = StaticData.ReadingsProcessor.ReadingInstant.ToString("F1");
        }

        void backgroundEntry_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            String sBackg = backgroundEntry.Text;
            double dBackg = 0;
            if (Double.TryParse(sBackg, out dBackg))
            {
                // A typed value is in the display unit and is converted to the device unit before
                // storing.
                StaticData.ActiveCyclops.BackgroundTemperature = TemperatureUnits.Convert(dBackg, StaticData.DisplayTUnit, StaticData.ActiveCyclops.TemperatureUnit);
            }
        }
    }
}
