using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Runtime.Serialization.Formatters.Binary;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Edits the notes of one TemperatureReading passed in as BinaryFormatter bytes with its list
    /// index. The result always echoes the index and carries either the re-serialized reading
    /// (save) or an empty byte array (delete).
    /// </summary>
    [Activity(Label = "Edit Data", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ActivityDataEdit : Activity
    {
        public const string EXTRA_STRING_READING_OBJECT = "extraTempRdgObj";
        public const string EXTRA_STRING_READING_INDEX = "extraTempRdgIndex";

        TemperatureReading _tempReading;
        int _tempIndex;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.ActionBar);
            ActionBar.SetDisplayUseLogoEnabled(false);
            ActionBar.SetDisplayShowHomeEnabled(true);
            ActionBar.Title = this.Resources.GetString(Resource.String.title_add_data);
            ActionBar.SetDisplayShowTitleEnabled(false);
            ActionBar.SetBackgroundDrawable(this.Resources.GetDrawable(Resource.Drawable.ActionBarGradientWhite));
            // Configure layout
            SetContentView(Resource.Layout.layout_activity_data_edit);
            // -1 is the value when the extra is absent. Without an index the result cannot be
            // matched to a reading, so the activity closes before reading the object extra.
            _tempIndex = Intent.GetIntExtra(EXTRA_STRING_READING_INDEX, -1);
            if (_tempIndex == -1)
            {
                Finish();
                return;
            }

            byte[] receivedBytes = Intent.GetByteArrayExtra(EXTRA_STRING_READING_OBJECT);

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream inStream = new MemoryStream(receivedBytes);

            TemperatureReading rdgReceivedObj = (TemperatureReading)formatter.Deserialize(inStream);
            inStream.Close();

            if(rdgReceivedObj == null)
            {
                Finish();
            }
            else
            {
                _tempReading = rdgReceivedObj;
            }

            PopulateGui();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.menu_data_edit, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            EditText notesTextBox = (EditText)FindViewById(Resource.Id.textNotesEdit);
            // Notes are trimmed and copied into the reading before the item is checked, so any
            // selection updates the in-memory copy.
            _tempReading.Notes = notesTextBox.Text.Trim();
            Intent resultData = new Intent();
            resultData.PutExtra(EXTRA_STRING_READING_INDEX, _tempIndex);
            if (item.ItemId == Resource.Id.menu_data_edit_save)
            {
                // Serialized with BinaryFormatter, the same format the input was read in.
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream outStream = new MemoryStream();
                formatter.Serialize(outStream, _tempReading);
                byte[] retVal = outStream.ToArray();
                outStream.Close();


                resultData.PutExtra(EXTRA_STRING_READING_OBJECT, retVal);
                SetResult(Android.App.Result.Ok, resultData);
                Finish();
            }
            if (item.ItemId == Resource.Id.menu_data_edit_delete)
            {
                // Both save and delete return Result.Ok, so the receiver can tell delete apart
                // only by the zero-length object array.
                resultData.PutExtra(EXTRA_STRING_READING_OBJECT, new byte[0]);
                SetResult(Android.App.Result.Ok, resultData);
                Finish();
            }
            // True marks every item as handled, including any that neither branch matches.
            return true;
        }

        private void PopulateGui()
        {
            TextView dateTimeTextView = (TextView)FindViewById(Resource.Id.textViewDateTimeEdit);
            // "G" is the culture's general date with long time; "F1" keeps one decimal, so 21.46
            // shows as "21.5".
            dateTimeTextView.Text = _tempReading.ReadingTime.ToString("G");
            TextView temperatureTextView = (TextView)FindViewById(Resource.Id.textViewTemperatureEdit);
            temperatureTextView.Text = _tempReading.ReadingTemperature.ToString("F1");
            TextView locationTextView = (TextView)FindViewById(Resource.Id.textViewLocationEdit);
            locationTextView.Text = _tempReading.LocationName;
            TextView gpsTextView = (TextView)FindViewById(Resource.Id.textViewGPSEdit);
            // The GPS value and its label start hidden; the branches below change only the label
            // text, not its visibility.
            gpsTextView.Visibility = ViewStates.Gone;
            TextView gpsTextViewLabel = (TextView)FindViewById(Resource.Id.textViewGpsEditLabel);
            gpsTextViewLabel.Visibility = ViewStates.Gone;

            if (StaticData.PRO_MODE)
            {
                if (_tempReading.hasGpsLocation == false)
                {
                    gpsTextViewLabel.Text = this.Resources.GetString(Resource.String.label_no_gps);
                }
                else
                {
                    gpsTextViewLabel.Text = _tempReading.GpsLocationString;
                    if (StaticData.GPSActive)
                    {
                        float accuracy = 0;
                        gpsTextViewLabel.Text += String.Format("\n(" + this.Resources.GetString(Resource.String.label_location_accuracy) + ")", accuracy.ToString("F0"));
                    }
                }
            }
            else
            {
                gpsTextViewLabel.Text = this.Resources.GetString(Resource.String.label_buy_pro);
            }
            EditText notesEditText = (EditText)FindViewById(Resource.Id.textNotesEdit);
            notesEditText.Text = _tempReading.Notes;
        }
    }
}
