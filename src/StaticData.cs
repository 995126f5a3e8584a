using System.Collections.ObjectModel;

using Android.Content;
using Android.Locations;
using System.Globalization;

namespace CyclopsLoggerAndroid
{
	/// <summary>
	/// This class holds static data available for all modules within the app.
	/// </summary>
	static class StaticData
	{ 
		internal const bool DEBUG_MESSAGES = true;

		internal const string SETTINGS_FILE = "cyclopslogger.settings";
		internal const string LICENSE_FILE = "app.key";
		internal const string ROUTES_FILE = "routes.xml";

		internal const string LogTagString = "CyclopsLogger";

		internal const string ProductName = "CyclopsLoggerForAndroid";
        internal const string ActivationName = "cyloful";     //App activation key with full usage
		internal const string ActivationTrialName = "cylotr";  //App activation key with limited trial usage only

		internal const string ValidationServerAddress = "192.168.2.244";

        internal const string HelpHomeURLPath = "file:///android_asset/WebHelp-";  //Path for WebView to find the main help page. UI culture will be appended to this path.
        internal const string HelpHomeURLPage = "Introduction.htm";  //Name of main help page to show

		internal const int  ValidationServerPort = 10020;

		internal const int LicenseCheckHours = 1;	//How often the licensing will check with license-server
		internal const int TrialDialogRepeatHours = 1;	//How often the trial nag dialog will pop-up

		internal const int LowDiskWarningThreshold = 10;	//Size of disk free, below which a warning dialog appears

		internal const int GPS_VALID_FOR_MS = 3000;	//Number of milliseconds that the current GPS location is considered valid (compared to last reported)
		internal const int GPS_MAX_ACCURACY = 40;	//The "menu" receiver will not accept reading requests if the GPS accuracy is reported as better than this (meters).

		internal static bool GPSActive = false;		//True if location service is activated
		internal static bool GPSValid = false;		//True if valid GPS data that is less than GPS_VALID_FOR_MS milliseconds old
		internal static Android.Locations.Location LastGPSLocation;   //The last received GPS location. Only usable if GPSValid==true

		internal static CultureInfo EnglishNumberCulture;	//Access to number formatting options in english

		internal static TemperatureUnits.UnitTypes DisplayTUnit = TemperatureUnits.UnitTypes.C;	//The unit that all readings shall be displayed in (readings are always stored as celsius for all types, thus formatting and converting to this unit will be done on the fly)

		internal static bool SelfUpdate = false;  //This flag is set to true before the onStart() and then remains false. It is set to false in onStop().
                                                //This is so we can detect whether it is the user pressing the back button (hard exit) or settings the active activity to something else.

		internal static bool GooglePlayBuild = true;		//True if this is a build for the Google Play infrastructure (IAP licencing). Otherwise is the validation server license mechanism used.
		internal static bool PRO_MODE = false;				//True if this is the pro mode version. False if the basic version.
		internal static bool DEMO_MODE = false;
		internal static bool DisableUpdateMessage = false;	//Setting to true prior to a large scale file update will prevent the reading of MediaScanner updates writing properties file (fixes date locale issues on HTC)

		/// <summary>
		/// ToCSV resolves the empty-background text through this context, so it must be set before
		/// readings are exported with the Background column.
		/// </summary>
		internal static Context ApplicationContext;         //Need the application context for system resources access   
        internal static string ApplicationDir = "";
        /// <summary>
        /// Spin-lock flag for TemperatureData.LogReading: 0 is free and 1 is held, changed through
        /// Interlocked.Exchange. It has to stay a static field because it is passed by ref. Other
        /// code adding to the readings list is serialised with LogReading only if it takes this
        /// same flag.
        /// </summary>
        internal static int LockObject = 0;
		internal static CyclopsDevice ActiveCyclops;		//The currently active Cyclops device (used by RDC/radio module)

		/// <summary>
		/// This object keeps its own reference to ReadingsList inside its XML data. After
		/// ReadingsList is replaced, RepointDataList must be called or new readings go to the old
		/// collection.
		/// </summary>
		internal static TemperatureData ReadingsProcessor;	//A static accessible reference to the TemperatureData
		internal static ActivationData CurrentActivation;

		//Readings are held in a static module not in the application: We cannot rely on the application to stay active nor stay intact upon rotation of screen.
		internal static ObservableCollection<TemperatureReading> ReadingsList;
		internal static ObservableCollection<Route> RoutesList;

		internal static int MAX_ROUTES = 300;		//Maximum number of routes that can be inserted (300 * ~100bytes = 30kb VM extra when full ~ OK)
	}
}
