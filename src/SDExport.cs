/*
 * Writes temperature readings to external storage as delimited text or XML, saves and loads the
 * route list as XML, and finds or creates the export folder. The two dialog entry points pass
 * their arguments to SaveDialogAsyncTask, where a flag picks CSV (true) or XML (false), and
 * results come back through ExportResultDelegate. Each successful write is followed by a
 * MediaScannerConnection scan whose completion callback does nothing. StaticData supplies the
 * application context for resource strings and holds RoutesList, which the route methods read and
 * replace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Collections.ObjectModel;

using Android.OS;
using Android.Content;
using Android.Media;
using Android.Util;
using System.Globalization;

namespace CyclopsLoggerAndroid
{
	/// <summary>
	/// Module to export readings data to SD card.
	/// </summary>
	static class SDExport
	{
        /// <summary>
        /// Receives true on success together with the name of the file that was written.
        /// </summary>
        public delegate void ExportResultDelegate(bool result, string fileName);

		/// <summary>
		/// Export data to CSV file on SD card.
		/// </summary>
		/// <param name="filePathAndName">File name and path to export to.</param>
		/// <param name="readingsData">Temperature readings data.</param>
		/// <returns>Void</returns>
        public static void ExportCSVWithDialog (Context context, string filePathAndName, TemperatureDataXml readingsData, ExportResultDelegate resultDelegate, SavedSettings.DisplayedColumnsFlags columns = SavedSettings.DisplayedColumnsFlags.DateTime | SavedSettings.DisplayedColumnsFlags.CyclopsType | SavedSettings.DisplayedColumnsFlags.Instant | SavedSettings.DisplayedColumnsFlags.Average | SavedSettings.DisplayedColumnsFlags.Min | SavedSettings.DisplayedColumnsFlags.Max | SavedSettings.DisplayedColumnsFlags.Unit | SavedSettings.DisplayedColumnsFlags.Emissivity | SavedSettings.DisplayedColumnsFlags.Window | SavedSettings.DisplayedColumnsFlags.Location | SavedSettings.DisplayedColumnsFlags.Notes | SavedSettings.DisplayedColumnsFlags.Background | SavedSettings.DisplayedColumnsFlags.NewestFirst) {
            // The true argument selects CSV output. Only this entry point passes a column set on
            // to the task.
            new SaveDialogAsyncTask(context, filePathAndName, readingsData, true, resultDelegate, columns).Execute();
        }

        /// <summary>
        /// Export data to XML file on SD card.
        /// </summary>
        /// <param name="filePathAndName">File name and path to export to.</param>
        /// <param name="readingsData">Temperature readings data.</param>
        /// <returns>Void</returns>
        public static void ExportXMLWithDialog (Context context, string filePathAndName, TemperatureDataXml readingsData, ExportResultDelegate resultDelegate)
        {
            new SaveDialogAsyncTask(context, filePathAndName, readingsData, false, resultDelegate).Execute();
        }

		/// <summary>
		/// Builds a header of localized captions and then writes one row per reading, each starting
		/// with its 1-based position. Any exception, such as a null list or a file that cannot be
		/// created, returns false.
		/// </summary>
		public static bool ExportCSV (string filePathAndName, IList<TemperatureReading> dataList, SavedSettings.DisplayedColumnsFlags columns = SavedSettings.DisplayedColumnsFlags.DateTime | SavedSettings.DisplayedColumnsFlags.CyclopsType | SavedSettings.DisplayedColumnsFlags.Instant | SavedSettings.DisplayedColumnsFlags.Average | SavedSettings.DisplayedColumnsFlags.Min | SavedSettings.DisplayedColumnsFlags.Max | SavedSettings.DisplayedColumnsFlags.Unit | SavedSettings.DisplayedColumnsFlags.Emissivity | SavedSettings.DisplayedColumnsFlags.Window | SavedSettings.DisplayedColumnsFlags.Location | SavedSettings.DisplayedColumnsFlags.Notes | SavedSettings.DisplayedColumnsFlags.Background | SavedSettings.DisplayedColumnsFlags.NewestFirst)
		{
			Context appContext = StaticData.ApplicationContext;

			try
			{
				int dataListCount = dataList.Count;
				bool isCycloMelt = false;
				// Only the first reading decides whether the Instant caption reads as highest
				// temperature. An empty list keeps the standard caption and writes just the
				// header.
				if (dataListCount > 0 && dataList[0].IsMeltMaster)
				{
					isCycloMelt = true;
				}

				using FileStream fs = File.Create(filePathAndName);
				using StreamWriter sw = new StreamWriter(fs);
				// Fields are joined with the current culture's list separator rather than a fixed
				// comma, so the file splits into columns in spreadsheets set to that locale.
				string listSep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
				// Lines end with CRLF whatever the platform default is.
				sw.NewLine = "\r\n";

				// The first caption always heads the row number that begins every data line.
				string header = StaticData.ApplicationContext.Resources.GetString(Resource.String.menu_reading);

				if ((columns & SavedSettings.DisplayedColumnsFlags.DateTime) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_time);
					header += " / " + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_date);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Instant) > 0)
				{
					if (isCycloMelt)
					{
						header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_highestTemp);
					}
					else
					{
						header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_instant);
					}
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Average) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_average);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Min) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_minimum);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Max) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_maximum);
				}
				// Add unit column regardless!
				header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.abbr_degreesC);
				if ((columns & SavedSettings.DisplayedColumnsFlags.Emissivity) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_emissivity);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Window) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_window);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Location) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_location);
				}
				// Route is not among the default flags, so this column appears only when the
				// caller includes it.
				if ((columns & SavedSettings.DisplayedColumnsFlags.Route) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_route);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Background) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_background);
				}
				if ((columns & SavedSettings.DisplayedColumnsFlags.Notes) > 0)
				{
					header += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.reading_list_notes);
				}

				sw.WriteLine(header);

				// Reversing the loop does not renumber the rows. A list of three readings writes
				// rows 3, 2 and 1, so each reading keeps its position number.
				if ((columns & SavedSettings.DisplayedColumnsFlags.NewestFirst) > 0)
				{
					for (int i = dataListCount - 1; i >= 0; i--)
					{
						// The separator after the row number is added only when DateTime is
						// selected; every other field comes from ToCSV with the same column flags.
						sw.WriteLine((i + 1).ToString() + ((columns & SavedSettings.DisplayedColumnsFlags.DateTime) > 0 ? listSep : "") + dataList[i].ToCSV(columns));
					}
				}
				else
				{
					for (int i = 0; i < dataListCount; i++)
					{
						sw.WriteLine((i + 1).ToString() + ((columns & SavedSettings.DisplayedColumnsFlags.DateTime) > 0 ? listSep : "") + dataList[i].ToCSV(columns));
					}
				}

				// Closing here flushes the file before the scanner is asked to read it. The using
				// declarations dispose the streams again at the end of scope, which has no further
				// effect.
				sw.Close();
				fs.Close();

                // The scan is not awaited, so the true result does not mean that indexing has
                // finished.
                MediaScannerConnection.ScanFile(appContext, new string[] { filePathAndName }, null, new OnScanComplete());

				return true;
			}
			catch
			{
				// The exception is discarded, and callers only learn that the export failed.
				return false;
			}
		}

		/// <summary>
		/// Export data to XML file on SD card.
		/// </summary>
		/// <param name="filePathAndName">File name and path to export to.</param>
		/// <param name="readingsData">Temperature readings data.</param>
		/// <returns>True on success, otherwise false.</returns>
		public static bool ExportXML (string filePathAndName, TemperatureDataXml readingsData)
		{
			try
			{
				using FileStream fs = File.Create(filePathAndName);
				// The whole TemperatureDataXml object is serialized in one pass. File.Create
				// overwrites any existing file with that name.
				XmlSerializer xs = new XmlSerializer(typeof(TemperatureDataXml));

				xs.Serialize(fs, readingsData);
				fs.Close();

				MediaScannerConnection.ScanFile(StaticData.ApplicationContext, new string[] { filePathAndName }, null, new OnScanComplete());

				return true;
			}
			catch (Exception exc)
			{ 
				// Logs the full exception text and then just its message, both under the app's log
				// tag.
				Log.Debug (StaticData.LogTagString, "Export Error: " + exc.ToString ());
				Log.Debug (StaticData.LogTagString, "Export Error: " + exc.Message);

				return false;
			}
		}

		/// <summary>
		/// Media scanner update complete callback.
		/// </summary>
		class OnScanComplete : Java.Lang.Object, MediaScannerConnection.IOnScanCompletedListener
		{
			/// <summary>
			/// Implementing the Java listener requires the Java.Lang.Object base. The path and URI
			/// are ignored.
			/// </summary>
			public void OnScanCompleted(string path,Android.Net.Uri uri)
			{
			}
		}

		/// <summary>
		/// Save the routes list to file as XML
		/// </summary>
		/// <param name="path">Full pathname</param>
		/// <returns>True on succeed</returns>
		public static bool SaveRoutesToFile(string path)
		{
			// The serializer is built outside the try, so a failure here propagates instead of
			// returning false.
			XmlSerializer ser = new  XmlSerializer(typeof(ObservableCollection<Route>));

			try
			{
				using StreamWriter writer = new StreamWriter(path, false);
				// Writes the current StaticData.RoutesList. The StreamWriter opened with append
				// set to false replaces any earlier file.
				ser.Serialize(writer, StaticData.RoutesList);
				writer.Close();

				MediaScannerConnection.ScanFile(StaticData.ApplicationContext, new string[] { path }, null, new OnScanComplete());
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Load the routes list from file as XML
		/// </summary>
		/// <param name="path">Full pathname</param>
		/// <returns>True on succeed</returns>
		public static bool LoadRoutesFromFile(string path)
		{
			XmlSerializer ser = new XmlSerializer(typeof(ObservableCollection<Route>));

			try
			{
				using StreamReader reader = new StreamReader(path, false);
				// The list is deserialized into a new collection, and RoutesList is replaced only
				// after that succeeds.
				ObservableCollection<Route> _routes = (ObservableCollection<Route>)ser.Deserialize(reader);
				reader.Close();

				StaticData.RoutesList = _routes;
			}
			catch (Exception)
			{
				// On any failure, including a missing file, the routes are reset to an empty
				// collection. RoutesList is therefore never left null by this method, but the
				// routes it held before are dropped.
				StaticData.RoutesList = new ObservableCollection<Route>();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Get a string array of available XML filenames that stored in the SD folder
		/// </summary>
		/// <returns>File list</returns>
		public static string[] GetXmlFileNames()
		{
			// Passing an empty name yields the folder path itself. If the folder could not be
			// created, GetSDPath returns an empty string and Directory.GetFiles throws.
			String sdFolder = SDExport.GetSDPath("");

			return Directory.GetFiles(sdFolder, "*.xml");
		}

		/// <summary>
		/// Get the full path to a file in the export folder on SD card.
		/// </summary>
		public static string GetSDPath (string fileName)
		{
			// The folder sits directly under the external storage root and is named by
			// SDExportFolder.
			string sdCard = System.IO.Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, SDExport.SDExportFolder);

			if (!Directory.Exists (sdCard)) {
                try {
				    Directory.CreateDirectory (sdCard);
                } catch {
                    // Returns an empty string instead of a combined path, so callers get "" rather
                    // than a bare file name.
                    return "";
                }
			}

			return (System.IO.Path.Combine (sdCard, fileName));
		}

		public const string SDExportFolder = "Cyclops Logger";

		/// <summary>
		/// Trigger media scanner on the CyclopsLogger folder so that the settings file will be visible to other users using USB mass storage
		/// </summary>
		public static bool MediaScanSDFolder()
		{
			try
			{
				// This literal is the same name as StaticData.SETTINGS_FILE.
				String settingsPath = GetSDPath("cyclopslogger.settings");

				if (!File.Exists(settingsPath))
				{
					//Create an empty settings file if it doesn't exist
					FileStream fs = File.Create(settingsPath);
					// An empty file is created so that the scanner has an entry to index.
					fs.Close();
				}

				MediaScannerConnection.ScanFile(StaticData.ApplicationContext, new string[] { settingsPath }, null, new OnScanComplete());
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
