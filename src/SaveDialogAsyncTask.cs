/*
 * Writes readings to a file as XML or CSV on a background thread while a spinner dialog is shown,
 * then reports the outcome. OnPreExecute shows the dialog, DoInBackground calls SDExport and
 * stores its boolean in _saveResult, and OnPostExecute closes the dialog and passes the result and
 * file name to the delegate, if one was given.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;

namespace CyclopsLoggerAndroid
{
	class SaveDialogAsyncTask : AsyncTask
	{
		private bool _saveXML;

		private ProgressDialog _dialog;
		private Context _dialogContext;
		private string _fileName;
		private TemperatureDataXml _xmlData;
		private SDExport.ExportResultDelegate _resultDelegate;
		//save settings:
		private SavedSettings.DisplayedColumnsFlags _coulmns;
		bool _saveResult;

		public SaveDialogAsyncTask(Context context, string filePathAndName, TemperatureDataXml readingsData, bool CSV, SDExport.ExportResultDelegate resultDelegate,
			SavedSettings.DisplayedColumnsFlags columns = SavedSettings.AllColumns)
		{
			// The flag is inverted: CSV false means the data is written as XML.
			_saveXML = !CSV;
			_fileName = filePathAndName;
			_dialogContext = context;
			_xmlData = readingsData;
			_resultDelegate = resultDelegate;
			// The columns default to AllColumns and are used only for CSV export.
			_coulmns = columns;
		}


        protected override void OnPreExecute()
        {
			_dialog = new ProgressDialog(_dialogContext);
			_dialog.SetProgressStyle(ProgressDialogStyle.Spinner);
			_dialog.SetIcon(Resource.Drawable.Save64x64);
			_dialog.SetTitle(Resource.String.lblSettingsSave);
			_dialog.SetMessage(_dialogContext.Resources.GetString(Resource.String.message_please_wait));
			_dialog.SetCanceledOnTouchOutside(false);
			_dialog.Show();

			base.OnPreExecute();
        }


        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params)
		{
            if (_saveXML) _saveResult = SDExport.ExportXML(_fileName, _xmlData); // if false, we failed
			else _saveResult = SDExport.ExportCSV(_fileName, _xmlData.temperatureReadingsList, _coulmns);

			// The outcome travels through _saveResult instead of the return value.
			return null;
		}

		protected override void OnPostExecute(Java.Lang.Object result)
        {
			_dialog.Dismiss();
			_dialog.Dispose();
            
			base.OnPostExecute(result);
			if (_resultDelegate != null)
			{
				_resultDelegate(_saveResult, _fileName);
			}
		}
	}
}
