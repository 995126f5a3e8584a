using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Util;
using Android.Bluetooth;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CyclopsLoggerAndroid
{
	public class CyclopsDevice
	{
		/// <summary>
		/// MeasurementTypes
		/// </summary>
		internal enum MeasurementTypes
		{
			/// <summary>
			/// Matched against the fourth character of a data message.
			/// </summary>
			Emissivity = 'E',
				Window = 'T',
				Instant = 'I',
				Peak = 'P',
				Valley = 'V',
				Average = 'A',
				Statistic = 'S'
		}

		/// <summary>
		/// DataModes
		/// </summary>
		internal enum DataModes
		{
			/// <summary>
			/// Matched against the second character of a data message. Heartbeat messages carry no
			/// reading.
			/// </summary>
			ClassicData = 'C',
				ClassicHold = 'H',
				AdvancedData = '1',
				AdvancedPacket = '2',
				AdvancedBurst = '3',
				AdvancedTimed = '4',
				RouteMode = '5',
				Heartbeat = '0'
		}

		/// <summary>
		/// CyclopsCode
		/// </summary>
		private enum CyclopsCode
		{
			/// <summary>
			/// Matched against the first character of a data message and of the ReadInformation
			/// reply.
			/// </summary>
			C100 = 'B',
				C055 = 'D',
				C390 = 'J',
				C160 = 'Q'
		}

		/// <summary>
		/// Each value is the index of its command text in CyclopsCommandStrings. Renumbering or
		/// reordering this enum breaks both sending and reply matching.
		/// </summary>
		private enum CyclopsCommands
		{
			ReadLoggerMemory = 0,
				MemoryErase = 1,
				ReadInformation = 2,
				DoTrigger = 3,
				ReadEmissWindowComp = 4,
				EnterEmissWindowComp = 5,
				EnterRouteLocation = 6,
				ReadRoute = 7,
				RouteErase = 8,
				ReadRouteId = 9,
				SetRouteId = 10,
				ReadMemorySize = 11,
				ReadSingleMemory = 12,
				DoTriggerPress = 13,
				DoTriggerRelease = 14
		}

		/// <summary>
		/// ConnectionStates
		/// </summary>
		internal enum ConnectionStates
		{
			Connected,
				Disconnected,
				Connecting,
				Lost
		}

		/// <summary>
		/// CyclopsTypes
		/// </summary>
		/// <remarks> b-type do not support online mode.</remarks>
		[Flags]
		public enum CyclopsTypes
		{
			/// <summary>100-type, passive mode only</summary>
			C100B = 1,
				/// <summary>100-type, support commands and two-way mode</summary>
				C100L = 2,
				/// <summary>55-type, passive mode only</summary>
				C055B = 4,
				/// <summary>55-type, support commands and two-way mode</summary>
				C055L = 8,
				/// <summary>high temp 100 type</summary>
				C390B = 16,
				/// <summary>direct comp model</summary>
				C390L = 32,
				/// <summary>am160 model</summary>
				C160B = 64,
				/// <summary>am160 model</summary>
				C160L = 128,
				/// <summary>all unknown models</summary>
				Unknown = 0
		}

		#region Object members

		private const int CommandModePollRateMilliseconds = 5000;
		private const int MaxInfoRequestsOnConnect = 1; //number of times to do the getinfo
		private const int MinExtendedDownloadDataLength = 57; //size of the extended downlaod string

		private CyclopsTypes _cyclopsType = CyclopsTypes.Unknown;
		private readonly BluetoothCyclopsComms _bluetoothComms;
		private string _bluetoothAddress;
		private ConnectionStates _cyclopsConnected;

		private string _testData;
		private string _waitingPairText;

		/// <summary>IDs for downloaded routes</summary>
		private string[] _routeID;

		/// <summary>hold valid data codes</summary>
		private int[] _allowedCyclopsCodes;
		private int[] _allowedDataCodes;

		/// <summary>number of routes the connected cyclops can store</summary>
		private int MaxRoutes = 4;

		/// <summary>
		/// Indexed by (int)CyclopsCommands, both in GetCommandString and when matching replies.
		/// Entry order must match the enum values exactly, and every prefix must be three
		/// characters long.
		/// </summary>
		private string[] CyclopsCommandStrings = new string[] {
			"RLI",
			"DME",
			"RIF",
			"DTR",
			"REW",
			"EEW",
			"ERL",
			"RRT",
			"DRE",
			"RRI",
			"ERI",
			"RLS",
			"RLR",
			"DTP",
			"DTO"
		};

		/// <summary>max length of timer commands</summary>
		internal const int TimedIntervalMax = 60;
		internal const int TimedIntervalMin = 1;

		//when overrun for more than a day, disable timmed mode
		internal const int TimedModeTriggerOverrunSeconds = 100000;

		/// <summary>last emissivity value read from the cyclops</summary>
		private double _emissivity;

		/// <summary>last window compensation value read from the cyclops</summary>
		private double _windowComp;

		/// <summary>used to determine command availability</summary>
		private double _softwareVersion;

		/// <summary>holds the reply string for single value commands</summary>
		private string _commandReplyString = "";

		/// <summary>version string returned from getCyclopsInfo</summary>
		private string _verString = "";

		/// <summary>cal date string returned from getCyclopsInfo</summary>
		private string _calDateString = "";

		/// <summary>background temperature used for erosion correction</summary>
		private double _backgroundTemp;

		/// <summary>background emissivity used for erosion correction</summary>
		private double _backgroundEmiss;

		/// <summary>background window comp used for erosion correction</summary>
		private double _backgroundWindow;

		/// <summary>true when window comp is enabled in the cyclops</summary>
		private bool _windowCompEnabled;

		/// <summary>true when in timed mode</summary>
		private bool _timedMode;

		/// <summary>true when waiting for the next timed interval to interrupt the cyclops</summary>
		private bool _timedModeWaitingTrigger;

		/// <summary>true when in background corection mode</summary>
		private bool _backgroundEnabled;

		/// <summary>timed mode timing interval</summary>
		private int _timedModeInterval;

		/// <summary>number of timed mode intervals passed while waiting for a trigger reading</summary>
		private int _timedModeOverrunCounter;

		/// <summary>current temperature units, 'C','F','K'</summary>
		private TemperatureUnits.UnitTypes _tempUnit;

		/// <summary>flag indicating a request is on going is a command mode is already in data wait mode</summary>
		private int _commandWaiting;

		/// <summary>flag to indicate a data dump is ongoing</summary>
		private bool _inDownload;

		/// <summary>used to process two 'in-download' string that came across as on one</summary>
		private bool _waitingPair;

		// events
		internal event Action ConnectionChanged;
		internal event Action TimedModeFailed;
		internal event Action TypeChanged;
		internal event Action DownloadComplete;
		internal event NewTemperatureReadingDelegate NewTriggerReading;
		internal event NewDownloadLineDelegate NewDownloadedReading;

		internal delegate void NewTemperatureReadingDelegate(double Reading, MeasurementTypes Measurment, DataModes DataMode);

		internal delegate void NewDownloadLineDelegate(
			TemperatureReading downloadedReading,
			int memorySlot,
			int downloadLength);

		/// <summary>flag to inicate route mode usage to allow for ID sync to the app</summary>
		private bool _routeRefresh;

		/// <summary>flag for when the disconnect was requested by the app</summary>
		private bool _disconnectRequest;

		/// <summary>holder for the downloads length</summary>
		private int _downloadLength;

		/// <summary>flag for when a reading exceeds the upper threshold</summary>
		private bool _overRange = true;

		/// <summary>flag for when a reading does not meet the lower threshold</summary>
		private bool _underRange = false;

		/// <summary>flag indicating the remote controller triggered the unit</summary>
		private bool _remoteTriggerActive = false;

		/// <summary>used to track the number of info requests made on connect</summary>
		private int _infoRequestCount = 0;

		/// <summary>true if in RC latch mode</summary>
		private bool _remoteLatchActive = false;

		/// <summary>holder for real next reading time in UTC</summary>
		private DateTime _timedModeNextReading;

		/// <summary>timer to handle trigger calls in timed mode</summary>
		private Timer _timedModeTimeoutTimer;

		/// <summary>timer to poll the cyclops while in command mode</summary>
		private Timer _commandModeTimer;

		/// <summary>used for applying offsets based on model to trigger readings</summary>
		private CyclopsTemperatureCorrection _temperatureCorrection;

		#endregion

		#region Object Properties

		internal ConnectionStates ConnectionState
		{
			get { return _cyclopsConnected; }
		}

		internal CyclopsTypes CyclopsType
		{
			get { return _cyclopsType; }
		}

		internal int MaxStoredRoutes
		{
			get
			{
				return MaxRoutes;
			}
		}

		internal string CalDateString
		{
			get { return _calDateString; }
		}

		internal string VersionString
		{
			get
			{
				if (SupportsCommands) {
					return _verString;
				} else {
					// Passive types show the numeric version with two decimals, for example 4.6
					// gives "4.60".
					return _softwareVersion.ToString("F2");
				}
			}
		}

		internal int TimedModeInterval
		{
			get { return _timedModeInterval; }
			set
			{
				_timedModeInterval = value;
				// Clamped to 1–60 seconds: 0 becomes 1 and 90 becomes 60.
				if (_timedModeInterval < TimedIntervalMin)
					_timedModeInterval = TimedIntervalMin;
				if (_timedModeInterval > TimedIntervalMax)
					_timedModeInterval = TimedIntervalMax;
			}
		}

		public double BackgroundTemperature
		{
			get { return _backgroundTemp; }
			set { _backgroundTemp = value; }
		}

		public bool BackgroundCorrectionEnabled
		{
			get { return _backgroundEnabled; }
			set
			{
				_backgroundEnabled = value;
				if (SupportsCommands) {
					if (_backgroundEnabled) {
						// The device is set to neutral values so the raw reading can be corrected
						// in HandleOnNewMessage. Turning the mode off sends the stored values
						// back.
						SetEmissAndWindow(1, 1, false); //set the cyclops for trigger corrections
					} else {
						SetEmissAndWindow(_emissivity, _windowComp, _windowCompEnabled);
					}
				}
			}
		}

		public double BackgroundWindow
		{
			get { return _backgroundWindow; }
			set
			{
				_backgroundWindow = value;
				// Clamped to the same 0.8–1.2 range as WindowMin/WindowMax.
				if (_backgroundWindow < WindowMin) {
					_backgroundWindow = WindowMin;
				}
				if (_backgroundWindow > WindowMax) {
					_backgroundWindow = WindowMax;
				}
			}
		}

		public double BackgroundEmissivity
		{
			get { return _backgroundEmiss; }
			set
			{
				_backgroundEmiss = value;
				if (_backgroundEmiss < BackgroundEmissMin) {
					_backgroundEmiss = BackgroundEmissMin;
				}
				if (_backgroundEmiss > BackgroundEmissMax) {
					_backgroundEmiss = BackgroundEmissMax;
				}
			}
		}

		internal string BluetoothAddress
		{
			get { return _bluetoothAddress; }
			set
			{
				// Any existing link is dropped before the address changes.
				Disconnect();
				_bluetoothAddress = value;
			}
		}

		/// <summary>gets the IDs of the stored routes</summary>
		internal string[] RouteID
		{
			get
			{
				if (_routeID == null) {
					return new string[] { "1", "2", "3", "4" };
				}
				return _routeID;
			}
		}

		private const double BackgroundEmissMax = 1.0;
		private const double BackgroundEmissMin = .1;
		private const double BackgroundWindowMax = 1.2;
		private const double BackgroundWindowMin = .8;

		public const double EmissMax = 1.2;
		public const double EmissMin = .1;
		public const double WindowMax = 1.2;
		public const double WindowMin = .8;

		/// <summary>flag for when a reading does not meet the upper threshold</summary>
		internal bool OverRange
		{
			get { return _overRange; }
		}

		/// <summary>flag for when a reading does not meet the lower threshold</summary>
		internal bool UnderRange
		{
			get { return _underRange; }
		}

		/// <summary>true when the RC is in latch mode</summary>
		internal bool RemoteLatchActive
		{
			get { return _remoteLatchActive; }
		}

		/// <summary>true when the RC triggered the unit (check to skip polling)</summary>
		internal bool RemoteTriggerActive
		{
			get { return _remoteTriggerActive; }
		}

		/// <summary>gets/sets the timed mode flag</summary>
		internal bool TimedMode
		{
			get { return _timedMode; }
			set { _timedMode = value; }
		}

		/// <summary>gets the connected device ID</summary>
		internal string CyclopsName
		{
			get { return _bluetoothComms.DeviceFriendlyName; }
		}

		/// <summary>gets the time remaining to the next query in timed mode</summary>
		internal int TimedModeSecondsToNextReading
		{
			get
			{
				// Rounds to the nearest second: 4.6 s left gives 5. A time already passed gives 0.
				int WaitRemaining = (int)(_timedModeNextReading.Subtract(DateTime.UtcNow).TotalSeconds + 0.5);
				if (WaitRemaining < 0)
					WaitRemaining = 0;
				return WaitRemaining;
			}
		}

		/// <summary>get last emissivity value read from the cyclops</summary>
		internal double Emissivity
		{
			get
			{
				// With background correction on, the background values are reported instead of the
				// device values.
				if (_backgroundEnabled)
					return _backgroundEmiss;
				else
					return _emissivity;
			}
		}

		/// <summary>get last window compensation value read from the cyclops</summary>
		internal double WindowComp
		{
			get
			{
				if (_backgroundEnabled)
					return _backgroundWindow;
				else if (_windowCompEnabled)
					return _windowComp;
				else
					return 1.0;
			}
		}

		/// <summary>true if window comp is enabled</summary>
		internal bool WindowCompEnabled
		{
			get
			{
				// In background mode, a window value of exactly 1.0 counts as disabled.
				if (_backgroundEnabled) {
					if (_backgroundWindow != 1.0)
						return true;
					else
						return false;
				} else
					return _windowCompEnabled;
			}
		}

		/// <summary>get the most recent units used</summary>
		internal TemperatureUnits.UnitTypes TemperatureUnit
		{
			get { return _tempUnit; }
		}

		/// <summary>retrun bool if type supports commands.</summary>
		internal bool SupportsCommands
		{
			get
			{
				// True when any command-capable (L) flag is set. Unknown (0) and all B types are
				// passive.
				return ((_cyclopsType & (CyclopsTypes.C100L 
					| CyclopsTypes.C055L
					| CyclopsTypes.C390L
					| CyclopsTypes.C160L)) > 0);
			}

		}

		internal double SoftwareVersion
		{
			get { return _softwareVersion; }
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of the CyclopsDevice class.
		/// </summary>
		internal CyclopsDevice()
		{
			_bluetoothAddress = "";
			_cyclopsConnected = ConnectionStates.Disconnected;
			_tempUnit = TemperatureUnits.UnitTypes.C;

			_routeID = new string[MaxRoutes];
			for (int i = 0; i < MaxRoutes; i++) {
				_routeID [i] = "";
			}

			_bluetoothComms = new BluetoothCyclopsComms(BluetoothAdapter.DefaultAdapter);
			_bluetoothComms.ConnectionStateChange += HandleOnConnectionStateChange;
			_bluetoothComms.NewMessage += HandleOnNewMessage;

			_emissivity = 1.0;
			_windowComp = 1.0;
			_windowCompEnabled = false;
			_commandWaiting = 0;

			_timedMode = false;
			_timedModeInterval = 5;

			_softwareVersion = 0;

			_backgroundEmiss = 1.0;
			_backgroundWindow = 1.0;
			_backgroundTemp = 800;
			_backgroundEnabled = false;
			_inDownload = false;

			_waitingPair = false;

			_disconnectRequest = false;

			_overRange = false;
			_underRange = false;
			_remoteTriggerActive = false;
			_remoteLatchActive = false;

			_temperatureCorrection = new CyclopsTemperatureCorrection();

			// Both timers are created stopped (-1 is an infinite due time) and are started by
			// incoming messages or timed mode.
			_timedModeTimeoutTimer = new System.Threading.Timer(TimedModeTimeoutCallback);
			_timedModeTimeoutTimer.Change(-1, -1);

			_commandModeTimer = new System.Threading.Timer(CommandModeTimerCallback);
			_commandModeTimer.Change(-1, -1);
		}

		~CyclopsDevice()
		{
			_bluetoothComms.ConnectionStateChange -= HandleOnConnectionStateChange;
			_bluetoothComms.NewMessage -= HandleOnNewMessage;
			_bluetoothComms.RequestDisconnect();
		}

		/// <summary>
		/// Disconnects from Cyclops System
		/// </summary>
		internal void Disconnect()
		{
			_infoRequestCount = 0;
			_commandWaiting = 0;
			if (_bluetoothComms.ConnectionState != BluetoothCyclopsComms.ConnectionStates.Disconnected) {
				// Marks the drop as app-requested so HandleOnConnectionStateChange reports
				// Disconnected rather than Lost.
				_disconnectRequest = true;
				_bluetoothComms.RequestDisconnect();
			}
		}

		/// <summary>connect to the cyclops</summary>
		internal void Connect()
		{
			_disconnectRequest = false;
			_remoteLatchActive = false;
			_inDownload = false;
			_remoteTriggerActive = false;
			_infoRequestCount = 0;
			_commandWaiting = 0;
			_bluetoothComms.RequestConnect(_bluetoothAddress);
			return;
		}

		/// <summary>erases the memory on the cyclops (doesnt effect routes)</summary>
		internal bool EraseMemory()
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string sTemp = GetCommandString(CyclopsCommands.MemoryErase) + "\r\n";
			_bluetoothComms.Send(sTemp);
			Stopwatch timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 9000;


			// Every command follows the same pattern: take the lock, send, then wait until
			// ProcessCommand clears _commandWaiting on a matching reply. On timeout the lock is
			// freed here and false is returned.
			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		internal bool EraseRoute(int routeNumber)
		{
			if (!SupportsCommands) {
				return false;
			}
			if (routeNumber < 1 || routeNumber > MaxRoutes) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}

			string command = GetCommandString(CyclopsCommands.RouteErase) + "," + routeNumber.ToString().Trim() + "\r\n";

			_bluetoothComms.Send(command);
			Stopwatch timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 4000;


			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>starts the download from the cyclops</summary>
		internal bool BeginMemoryDownload()
		{
			if (!SupportsCommands) {
				return false;
			}		
			if (_inDownload) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string command = GetCommandString(CyclopsCommands.ReadLoggerMemory) + "," + 160 + "\r\n";


			_bluetoothComms.Send(command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;
			// The download flag is set before the reply arrives, so the data lines that follow are
			// routed to download handling.
			_inDownload = true;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					_inDownload = false;

					// A timed-out start still raises DownloadComplete so listeners are not left
					// waiting.
					DownloadComplete?.Invoke();
					return false;
				}
			}
			return true;
		}

		/// <summary>starts the download of the route from the cyclops</summary>
		internal bool BeginRouteDownload(int routeNumber)
		{
			if (!SupportsCommands) {
				return false;
			}	
			if (_inDownload) {
				return false;
			}
			if (routeNumber < 0 | routeNumber > MaxRoutes) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string Command = GetCommandString(CyclopsCommands.ReadRoute) + "," + routeNumber.ToString("0") + "\r\n";


			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;
			_inDownload = true;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					_inDownload = false;
					DownloadComplete?.Invoke();
					return false;
				}
			}
			return true;
		}

		/// <summary>gets the size of recordings in memory</summary>
		internal int GetMemoryDownloadSize()
		{
			if (!SupportsCommands) {
				return -1;
			}
			if (_inDownload) {
				return -1;
			}
			if (!WaitGetLock(1000)) {
				return -1;
			}
			string sTemp = "";


			// Stays at -1 unless a valid ReadMemorySize reply arrives. Any failure returns -1.
			_downloadLength = -1;
			sTemp = GetCommandString(CyclopsCommands.ReadMemorySize) + "\r\n";

			_bluetoothComms.Send(sTemp);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return -1;
				}
			}

			return _downloadLength;
		}

		/// <summary>reads the ID of the selected route</summary>
		internal bool ReadRouteId(int routeNumber)
		{
			if (!SupportsCommands) {
				return false;
			}
			if (routeNumber < 1 || routeNumber > MaxRoutes) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			var sTemp = GetCommandString(CyclopsCommands.ReadRouteId) + "," + routeNumber.ToString().Trim() + "\r\n";

			_bluetoothComms.Send(sTemp);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>reads the cyclops core information</summary>
		internal bool ReadInformation()
		{
			if (!WaitGetLock(1000)) {
				return false;
			}

			string sTemp = GetCommandString(CyclopsCommands.ReadInformation) + "\r\n";
			_bluetoothComms.Send(sTemp);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 500;


			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>loads all route IDs</summary>
		internal bool ReadAllRouteID()
		{
			if (SupportsCommands) {
				// Up to 15 rounds with a 70 ms pause between them. Returns true only when every
				// route read succeeded within the same round.
				for (int loops = 0; loops < 15; loops++) {
					int okCounter = 0;
					for (int i = 0; i < MaxRoutes; i++) {
						if (ReadRouteId(i + 1)) {
							okCounter++;
						}
					}
					if (okCounter == MaxRoutes) {
						return true;
					}
					Thread.Sleep(70);
				}
			}
			return false;
		}

		/// <summary>requests download of a single line from memory</summary>
		internal bool BeginPolledMemoryDownload(int memoryLocation)
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string sTemp = GetCommandString(CyclopsCommands.ReadSingleMemory) + "," + memoryLocation.ToString("0000") + "\r\n";

			_bluetoothComms.Send(sTemp);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;
			_inDownload = true;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					_inDownload = false;

					DownloadComplete?.Invoke();
					return false;
				}
			}
			return true;
		}

		/// <summary>sets the route id to the cyclops</summary>
		internal bool SetRouteID(int routeNumber, string routeID)
		{
			if (!SupportsCommands) {
				return false;
			}
			if (routeNumber < 1 || routeNumber > MaxRoutes) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}

			//separators and line ends would break the command frame
			routeID = routeID.Replace(",", " ").Replace("\r", "").Replace("\n", "");
			// Longer IDs are cut to 18 characters.
			if (routeID.Length > 18) {
				routeID = routeID.Substring(0, 18);
			}
			string Command = GetCommandString(CyclopsCommands.SetRouteId) + "," + routeNumber.ToString().Trim() + "," + routeID + "\r\n";


			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 4000;


			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Enter's location information to the cyclops
		/// </summary>
		/// <param name="routeNumber">stored route number to save location to</param>
		/// <param name="locationNumber">location number within the route</param>
		/// <param name="location">location to save</param>
		internal bool EnterRouteLocation(int routeNumber, int locationNumber, Location location)
		{
			if (!SupportsCommands) {
				return false;
			}
			if (routeNumber < 1 || routeNumber > MaxRoutes) {
				return false;
			}
			if (locationNumber < 0 || locationNumber > 99) {
				return false;
			}
			if (location == null) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string Command = GetCommandString(CyclopsCommands.EnterRouteLocation);
			Command += "," + routeNumber.ToString();
			Command += "," + locationNumber.ToString("00");
			string TName = location.AlphaTag;
			// AlphaTag must be at least 8 characters long. Characters 4–7 are sent here and
			// characters 0–3 as the name on newer firmware. A shorter tag throws.
			Command += "," + TName.Substring(4, 4);
			Command += "," + (location.Emissivity * 100).ToString("000");
			Command += "," + (location.WindowCompEnabled ? "1" : "0");
			Command += "," + (location.WindowCompensation * 1000).ToString("0000");
			if (SoftwareVersion >= 2.3) {
				//send the route name and measurement type only if the version supports it
				Command += "," + TName.Substring(0, 4) + ",I1";
			}
			Command += "\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;


			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>reads emiss and window from the cyclops</summary>
		internal bool ReadEmissAndWindow()
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			var Command = GetCommandString(CyclopsCommands.ReadEmissWindowComp) + "\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 1000;

			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Sets the Emissivity of the temperature readings(0.1 to 1.0)
		/// and also its Window Correction(0.800 to 1.200) and Enabled State
		/// </summary>
		internal bool SetEmissAndWindow(double emissivity, double windowComp, bool windowCompEnabled)
		{
			if (!SupportsCommands) {
				return false;
			}

			if (!WaitGetLock(1000)) {
				return false;
			}
			string Command = GetCommandString(CyclopsCommands.EnterEmissWindowComp) + ",";
			if (emissivity > EmissMax) {
				emissivity = EmissMax;
			}
			if (emissivity < EmissMin) {
				emissivity = EmissMin;
			}
			// Emissivity is sent as hundredths in 3 digits and window comp as thousandths in 4
			// digits. For example, 0.95 and 1.05 with comp on give "EEW,095,1,1050". The order
			// emissivity, enable, window matches the reply parsing.
			Command = Command + (Math.Round(emissivity * 100, 0).ToString("000")) + ",";
			Command = Command + (windowCompEnabled ? "1" : "0") + ",";

			if (windowComp > WindowMax) {
				windowComp = WindowMax;
			}
			if (windowComp < WindowMin) {
				windowComp = WindowMin;
			}
			Command = Command + (Math.Round(windowComp * 1000, 0).ToString("0000")) + "\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = 2000;


			while (_commandWaiting == 1) {
				Thread.Sleep(20);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// requests a trigger reading from the cyclops
		/// </summary>
		internal bool SingleTrigger()
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string Command = GetCommandString(CyclopsCommands.DoTrigger) + ",0\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = CommandModePollRateMilliseconds;

			while (_commandWaiting == 1) {
				Thread.Sleep(10);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// sets the trigger state as pressed
		/// </summary>
		internal bool SetTriggerPressed()
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}
			string Command = GetCommandString(CyclopsCommands.DoTriggerPress) + "\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = CommandModePollRateMilliseconds;


			while (_commandWaiting == 1) {
				Thread.Sleep(10);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// sets the trigger state as released
		/// </summary>
		internal bool SetTriggerReleased()
		{
			if (!SupportsCommands) {
				return false;
			}
			if (!WaitGetLock(1000)) {
				return false;
			}

			string Command = GetCommandString(CyclopsCommands.DoTriggerRelease) + "\r\n";

			_bluetoothComms.Send(Command);
			var timer = new Stopwatch();
			timer.Start();
			int maxCommandTime = CommandModePollRateMilliseconds;


			while (_commandWaiting == 1) {
				Thread.Sleep(10);
				if (timer.ElapsedMilliseconds > maxCommandTime) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return false;
				}
			}
			return true;
		}

		/// <summary>waits for the command to finsih, or timeouts and gets ownership</summary>
		private bool WaitGetLock(int timeOut)
		{
			// Command lock. A value of 0 means free and 1 means one command is waiting for its
			// reply. Exchange sets the flag to 1 and returns the old value, so the loop exits
			// owning the lock only when the old value was 0. Otherwise it waits for ProcessCommand
			// or a caller's timeout to reset the flag, then tries again. Returns false if it is
			// still busy after timeOut ms.
			var timer = new Stopwatch();
			timer.Start();
			bool bTimeOut = false;
			bool bWaited = false;
			while (Interlocked.Exchange(ref _commandWaiting, 1) == 1 & !bTimeOut) {
				bWaited = true;
				while (_commandWaiting == 1) {
					if (timer.ElapsedMilliseconds > timeOut) {
						bTimeOut = true;
						break;
					}
					Thread.Sleep(20);
				}
			}
			timer.Stop();
			// A caller that had to wait sends its command 20 ms after the previous owner let go,
			// never in the same instant.
			if (bWaited & !bTimeOut) {
				Thread.Sleep(20);
			}
			return !bTimeOut;


		}

		/// <summary>
		/// Set up the values for a new cyclops connection.
		/// </summary>  
		private void VersionChange()
		{
			if (!SupportsCommands) {
				return;
			}
			// Firmware 2 and later stores 9 routes, older firmware 4. The ID table is rebuilt
			// empty to match. Passive types keep their current table.
			MaxRoutes = 4;
			if (SoftwareVersion >= 2) {
				MaxRoutes = 9;
			}
			_routeID = new string[MaxRoutes];
			for (int i = 0; i < MaxRoutes; i++) {
				_routeID [i] = "";
			}
		}

		/// <summary>
		/// Handle the way in which new data for the temperature type enum should be handled.
		/// Does not do decision based on the source of the data read (such as scope mode)
		/// </summary>
		private void HandleOnNewMessage(string messageText)
		{
			if (ConnectionState != ConnectionStates.Connected) {
				return;
			}

			messageText = messageText.Trim().TrimStart('?');

			if (messageText.Length < 4) {
				return;
			}
			CyclopsCode cycCode = CyclopsCode.C055;
			DataModes dataMode = DataModes.Heartbeat;
			MeasurementTypes measurementType = MeasurementTypes.Instant;
			TemperatureUnits.UnitTypes tempUnit;
			bool noValue = false;
			double dConv = 0;
			char[] command = messageText.ToCharArray();

			if (SupportsCommands) {
				if (!_remoteLatchActive && !_remoteTriggerActive) {
					// Every received message pushes the next poll back to 600 ms after it, so
					// command-mode polling only starts once the link goes quiet. It is skipped
					// while a remote trigger or latch is active.
					_commandModeTimer.Change(600, -1);
				}
			}

			// Command replies echo the three-letter command and then a comma, such as "RIF,...".
			// Data messages have a measurement letter in this position instead.
			if (command [3] == ',') {
				//this is a read from command mode
				int cmdCount = CyclopsCommandStrings.Length;
				int matchingCommand = -1;
				// The index of the matching string is cast straight to CyclopsCommands, so it
				// relies on the array order matching the enum values.
				for (int i = 0; i < cmdCount; i++) {
					if (messageText.StartsWith(CyclopsCommandStrings [i])) {
						matchingCommand = i;
						break;
					}
				}
				if (matchingCommand == -1) {
					return;
				}

				ProcessCommand((CyclopsCommands)matchingCommand, messageText);
				command = null;
				messageText = null;
				return;
			}

			// During a download the device sends each record as two lines. The first line is held
			// here. When the second arrives they are swapped: messageText becomes the held first
			// line, which carries the codes and value, and _waitingPairText becomes the extended
			// line.
			if (_inDownload) {
				//strings are concatinated sometimes due to memory interupts.  copy last and move forward
				if (messageText.Length < 40) {
					// Any line shorter than 40 characters restarts pairing, so a short line is
					// always treated as the first of a new pair.
					_waitingPair = false;
				}
				if (!_waitingPair) {
					_waitingPair = true;
					_waitingPairText = messageText;
					return;
				} else {
					_waitingPair = false;
					var t = messageText;
					messageText = _waitingPairText;//only used for extended length
					_waitingPairText = t;
					command = messageText.ToCharArray();
				}
			}
			bool sixCharValues = false;
			try {
				// Enum casts never throw. The loops below check the code and mode characters, but
				// the unit and measurement characters are taken as they come.
				cycCode = (CyclopsCode)command [0];
				dataMode = (DataModes)command [1];
				tempUnit = (TemperatureUnits.UnitTypes)command [2];
				measurementType = (MeasurementTypes)command [3];
				if (measurementType == MeasurementTypes.Window) {
					noValue = messageText.ToLower().Contains("off");
				}

				//ensure valid codes
				if (_allowedCyclopsCodes == null) {
					_allowedCyclopsCodes = (int[])Enum.GetValues(typeof(
						                        CyclopsCode));
				}
				if (_allowedDataCodes == null) {
					_allowedDataCodes = (int[])Enum.GetValues(typeof(DataModes));
				}
				bool foundMatch = false;
				for (int i = 0; i < _allowedCyclopsCodes.Length; i++) {
					if (command [0] == _allowedCyclopsCodes [i]) {
						foundMatch = true;
						break;
					}
				}
				if (!foundMatch) {
					return;
				}

				foundMatch = false;
				for (int i = 0; i < _allowedDataCodes.Length; i++) {
					if (command [1] == _allowedDataCodes [i]) {
						foundMatch = true;
						break;
					}
				}
				if (!foundMatch) {
					return;
				}
				// The value starts after the four code characters and one separator. A message
				// shorter than 5 characters, or a value that will not parse, throws here and is
				// dropped by the catch.
				string temp = messageText.Substring(5);
				// A 6-character value means the extended line also uses 6-character max/avg/min
				// fields instead of 5.
				if (temp.Length == 6) {
					sixCharValues = true;
				}
				// '_' marks a reading below range and '¯' one above range. Neither carries a
				// number, so dConv stays 0.
				if (temp.Contains("_")) {
					_underRange = true;
					noValue = true;
				} else if (temp.Contains("¯")) {
					_overRange = true;
					noValue = true;
				} else {
					_underRange = false;
					_overRange = false;
				}
				if (!noValue) {
					dConv = double.Parse(temp, StaticData.EnglishNumberCulture);
				}
			} catch {
				command = null;
				messageText = null;
				return;
			}
			if (dataMode == DataModes.Heartbeat) {
				// Heartbeats are acknowledged with "*". Only passive (non-command) types get the
				// info request, and only MaxInfoRequestsOnConnect times per connection.
				_bluetoothComms.Send("*");
				if (_infoRequestCount < MaxInfoRequestsOnConnect) {
					if (!SupportsCommands) {
						_bluetoothComms.Send("\r\n\r\n"); // for some reason these are needed after device awakes from low power state
						ReadInformation();
						_infoRequestCount++;
					} else {
						//in command mode we already have our connection
						_infoRequestCount = 1;
					}
				}
				command = null;
				messageText = null;

				return;
			}

			// Passive types can only be identified from the data stream. A later ReadInformation
			// reply replaces the type with the matching command-capable L type.
			if (!SupportsCommands) {
				CyclopsTypes tempType = _cyclopsType;
				switch (cycCode) {
				case CyclopsCode.C055:
					//this will get over written to C055L or C100L in the next step if using two-way comms
					_cyclopsType = CyclopsTypes.C055B;
					_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C055;
					break;
				case CyclopsCode.C100:
					_cyclopsType = CyclopsTypes.C100B;
					_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C100;
					break;
				case CyclopsCode.C160:
					_cyclopsType = CyclopsTypes.C160B;
					_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C160;
					break;
				case CyclopsCode.C390:
					_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C390;
					_cyclopsType = CyclopsTypes.C390B;
					break;
				default:
					_cyclopsType = CyclopsTypes.Unknown;
					break;
				}
				if (tempType != _cyclopsType) {
					TypeChanged?.Invoke();
				}
			}


			if (_inDownload) {
				// cmp clicked download.  we will send back the download values.  They are formated the same.

				if (NewDownloadedReading != null) {
					var tempReading = new TemperatureReading();
					tempReading.ReadingTemperature = dConv;
					tempReading.TemperatureUnit = tempUnit;
					tempReading.CyclopsType = CyclopsType;

					// The extended line is cut to exactly 57 characters so the last field (52,
					// length 5) fits. Shorter lines are dropped without raising an event.
					if (_waitingPairText.Length > MinExtendedDownloadDataLength) {
						_waitingPairText = _waitingPairText.Substring(0, (MinExtendedDownloadDataLength));
					}

					if (_waitingPairText.Length < MinExtendedDownloadDataLength) {
						Log.Debug("CyclopsLogger", "Message Short");
						return;
					}

					// Extended line layout by offset: max at 1, average at 8, min at 15 (5 or 6
					// characters each), time then date at 21–36, emissivity 37–40, window 41–45,
					// window-enable flag 46, location 47–50, memory address 52–56. A failed
					// TryParse sets its output to 0, not to these initial values.
					double maxT = 0;
					double aveT = 0;
					double minT = 0;
					double emiss = 1;
					double windowComp = 1;
					int address = 0;
					int valueLength = 5;
					if (sixCharValues) {
						valueLength = 6;
					}
					//G,2016/05/19,17:25:06,111.0,101.0,082.0,1111,00.90,1.100,1,59,001

					double.TryParse(_waitingPairText.Substring(1, valueLength), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out maxT);
					double.TryParse(_waitingPairText.Substring(8, valueLength), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out aveT);
					double.TryParse(_waitingPairText.Substring(15, valueLength), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out minT);
					double.TryParse(_waitingPairText.Substring(37, 4), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out emiss);
					double.TryParse(_waitingPairText.Substring(41, 5), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out windowComp);
					int.TryParse(_waitingPairText.Substring(52, 5), NumberStyles.Float, StaticData.EnglishNumberCulture.NumberFormat, out address);
					string rTime = _waitingPairText.Substring(21, 16);
					DateTime timeA;
					DateTime timeB;
					// A failed time or date parse leaves DateTime.MinValue.
					DateTime.TryParseExact(rTime.Substring(0, 8), "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out timeA);
					DateTime.TryParseExact(rTime.Substring(8, 8), "dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out timeB);

					// The reading time is the date from timeB at midnight plus the hours, minutes
					// and seconds from timeA.
					timeB = timeB.AddHours(timeA.Hour);
					timeB = timeB.AddMinutes(timeA.Minute);
					timeB = timeB.AddSeconds(timeA.Second);
					tempReading.WindowCompEnabled = _waitingPairText.Substring(46, 1) == "1" ? true : false;
					tempReading.LocationName = _waitingPairText.Substring(47, 4);
					tempReading.MaxTemperature = maxT;
					tempReading.AverageTemperature = aveT;
					tempReading.MinTemperature = minT;
					tempReading.Emissivity = emiss;
					tempReading.WindowComp = windowComp;
					tempReading.ReadingTime = timeB;
					if (NewDownloadedReading != null) {
						NewDownloadedReading(tempReading, address, _downloadLength);
					}

				}
			} else {

				switch (measurementType) {
				case MeasurementTypes.Emissivity:
					_emissivity = dConv;
					break;
				case MeasurementTypes.Window:
					// A Window message containing "off" disables window comp and resets it to 1.
					if (noValue) {
						_windowComp = 1;
						_windowCompEnabled = false;
					} else {
						_windowCompEnabled = true;
						_windowComp = dConv;
					}
					break;
				// With background correction on, the device has been set to emissivity 1 and
				// window 1. Trigger readings are corrected here using the background values
				// instead.
				case MeasurementTypes.Average:
				case MeasurementTypes.Instant:
				case MeasurementTypes.Peak:
				case MeasurementTypes.Statistic:
				case MeasurementTypes.Valley:
					//new measurement has been made.  check for background calls
					if (_backgroundEnabled) {
						dConv = _temperatureCorrection.CorrectTempForBackground(dConv, _backgroundTemp, _backgroundEmiss, _backgroundWindow, _tempUnit);
					}
					break;
				}

				// ClassicHold messages and window messages in burst or packet mode are
				// acknowledged with "*".
				if (dataMode == DataModes.ClassicHold) {
					_bluetoothComms.Send("*");
				}
				//clear request to send when we sent the emiss or window commands
				if (dataMode == DataModes.AdvancedBurst && measurementType == MeasurementTypes.Window) {
					_bluetoothComms.Send("*");
				}
				if (dataMode == DataModes.AdvancedPacket && measurementType == MeasurementTypes.Window) {
					_bluetoothComms.Send("*");
				}

				if (dataMode != DataModes.Heartbeat) {
					_tempUnit = tempUnit;
					// In timed mode, readings that arrive before the next slot are dropped. The
					// first reading after the slot has passed starts the next interval and is
					// passed on.
					if (TimedMode) {
						if (DateTime.Compare(DateTime.UtcNow, _timedModeNextReading) > 0) {
							UpdateTimedMode();
						} else {
							//ignore the reading for the regular notificaitons, they will be made next due to timout
							return;
						}
					}
					NewTriggerReading?.Invoke(dConv, measurementType, dataMode);
				}
			}

			command = null;
			messageText = null;

		}

		/// <summary>gets called when we need to poll the device for scope mode data</summary>
		private void CommandModeTimerCallback(object o)
		{
			// While the remote controller holds the trigger or latch, polling would interfere, so
			// the poll is skipped and rescheduled 5 s later.
			if (_remoteLatchActive) {
				Log.Debug("CyclopsLogger", "Polled Read Skipped - Remote Latch Active");
				_commandModeTimer.Change(CommandModePollRateMilliseconds, -1);
				return;
			} 
			if (_remoteTriggerActive) {
				Log.Debug("CyclopsLogger", "Polled Read Skipped - Remote Trigger Active");
				_commandModeTimer.Change(CommandModePollRateMilliseconds, -1);
				return;
			} 

			if (!ReadEmissAndWindow()) {
				Log.Debug("CyclopsLogger", "Polled Read Failed");
			} else {
				// Route IDs are re-read on a separate task after an erase or ID change. The flag
				// is cleared inside the task.
				if (_routeRefresh) {
					Task.Run(() => {
						_routeRefresh = false;
						GetCyclopsInfoTask();
					});
				}
				// If the download flag is still set once a poll has been answered, the download is
				// treated as finished and listeners are told.
				if (_inDownload) {
					_inDownload = false;
					DownloadComplete?.Invoke();
				}
			}
			// Polling reschedules itself only while connected, so it stops after a disconnect.
			if (ConnectionState == ConnectionStates.Connected) {
				_commandModeTimer.Change(CommandModePollRateMilliseconds, -1);
			}
		}

		/// <summary>updates the time in timed mode for the next reading window</summary>	
		private void UpdateTimedMode()
		{
			// Starts a new interval. The timeout timer fires after _timedModeInterval seconds if
			// no reading has arrived by then.
			_timedModeNextReading = DateTime.UtcNow.AddSeconds(_timedModeInterval);
			_timedModeWaitingTrigger = false;
			_timedModeTimeoutTimer.Change(_timedModeInterval * 1000, -1);
		}

		/// <summary>trigger next reading when timed mode timout changes</summary>
		private void TimedModeTimeoutCallback(object o)
		{
			// The first timeout sends a trigger and sets waiting. After that, the timer re-fires
			// every second and triggers again until a reading arrives and UpdateTimedMode clears
			// the waiting flag.
			if (_timedMode) {
				if (_timedModeWaitingTrigger) {
					if (SupportsCommands) {
						Task.Run(() => { return SingleTrigger(); });
					}
					// Counts 1-second retries. 100000 retries is about 27.8 hours, after which
					// timed mode is switched off and TimedModeFailed is raised.
					_timedModeOverrunCounter++;
					if (_timedModeOverrunCounter > TimedModeTriggerOverrunSeconds) {
						_timedMode = false;
						TimedModeFailed?.Invoke();
						_timedModeWaitingTrigger = false;
						return;
					}
					_timedModeTimeoutTimer.Change(1000, -1);
				} else {
					if (SupportsCommands) {
						Task.Run(() => { return SingleTrigger(); });
					}
					_timedModeTimeoutTimer.Change(1000, -1);
					_timedModeWaitingTrigger = true;
				}

			}
		}

		/// <summary>process receives strings that are responces for prior commands</summary>
		private void ProcessCommand(CyclopsCommands command, string messageText)
		{
			string[] elements = messageText.Split(',');
			switch (command) {
			case CyclopsCommands.DoTrigger:
				// Only an 'x' reply releases the lock here. Other trigger replies leave
				// SingleTrigger waiting until its timeout.
				if ((elements.Length > 1)
				    && (elements [1].ToLower().Contains("x"))) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return;
				}
				break;
			case CyclopsCommands.DoTriggerPress:
				// Any press reply marks the remote trigger active, which suspends polling until a
				// release reply arrives.
				if (elements.Length > 1) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					_remoteTriggerActive = true;
					int triggerState = -1;
					Log.Debug("CyclopsLogger", "Remote Trigger Activated");
					if (int.TryParse(elements [1], out triggerState)) {
						if (triggerState == 4 || triggerState == 7) {
							//when 4, laser on, when 7 AM160 just turns on while pressed
							_remoteLatchActive = true;
							Log.Debug("CyclopsLogger", "Latch Mode Activated");
						}
						if (triggerState == 6 || triggerState == 8) {
							//special case for am160 that pushes the release on latch mode
							_remoteLatchActive = false;
							Log.Debug("CyclopsLogger", "Latch Mode Released");
							return;
						}
					}
				}
				break;
			case CyclopsCommands.DoTriggerRelease:
				if (elements.Length > 1) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					Log.Debug("CyclopsLogger", "Remote Trigger Released");
					_remoteTriggerActive = false;
					return;
				}
				break;
			case CyclopsCommands.EnterRouteLocation:
				if (elements.Length > 6) {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return;
				}
				break;
			case CyclopsCommands.ReadEmissWindowComp:
			case CyclopsCommands.EnterEmissWindowComp:
				// Reply layout is command, emissivity×100, enable flag, window×1000, for example
				// "REW,095,1,1050". A parse failure leaves the lock held, so the caller times out.
				if (elements.Length != 4) {
					return;
				}
				int emiss = -1;
				int window = -1;
				int compEnable = -1;
				try {
					emiss = Int32.Parse(elements [1]);
					//comp value sent out of order...
					compEnable = Int32.Parse(elements [2]);
					window = Int32.Parse(elements [3]);
				} catch {
					break;
				}
				// 095 becomes 0.95 and 1050 becomes 1.05. These are float divisions, so the stored
				// doubles carry float precision.
				_windowCompEnabled = compEnable == 1;
				_windowComp = window / 1000f;
				_emissivity = emiss / 100f;
				Interlocked.Exchange(ref _commandWaiting, 0);
				return;
			case CyclopsCommands.ReadRouteId:
			case CyclopsCommands.SetRouteId:
				if (command == CyclopsCommands.SetRouteId) {
					_routeRefresh = true;
				}
				// Exactly three fields are expected. This is why SetRouteID replaces commas in the
				// ID.
				if (elements.Length == 3) {
					int routeNumber;
					if (int.TryParse(elements [1], out routeNumber)) {
						// The array length is checked as well, because VersionChange can resize
						// the route table between 4 and 9 entries.
						if (routeNumber < 1 || routeNumber > MaxRoutes || routeNumber > _routeID.Length) {
							return;
						}
						_routeID [routeNumber - 1] = elements [2];
						_commandReplyString = elements [2];
						Interlocked.Exchange(ref _commandWaiting, 0);
						return;
					}
				}
				break;
			case CyclopsCommands.ReadMemorySize:
				if (elements.Length == 2) {
					int memorySize;
					if (int.TryParse(elements [1], out memorySize)) {
						_downloadLength = memorySize;
						Interlocked.Exchange(ref _commandWaiting, 0);
						return;
					}
				}
				break;
			case CyclopsCommands.ReadLoggerMemory:
				if (elements.Length == 2) {
					if (elements [1].Trim().ToLower() == "x") {
						_inDownload = false;
						Log.Info("CyclopsLogger", "Download Flag Clear");
						DownloadComplete?.Invoke();
						Interlocked.Exchange(ref _commandWaiting, 0);
						return;
					} else {
						int downloadLength = 0;
						if (int.TryParse(elements [1].Trim(), out downloadLength)) {
							_downloadLength = downloadLength;
							_inDownload = true;
							Log.Info("CyclopsLogger", "Download Flag Set");
							Interlocked.Exchange(ref _commandWaiting, 0);
							return;
						}
					}
				}
				break;
			case CyclopsCommands.ReadRoute:
				if (elements.Length == 2) {
					if (elements [1].Trim().ToLower() == "x") {
						_inDownload = false;
						Log.Info("CyclopsLogger", "Download Flag Clear");
						DownloadComplete?.Invoke();
						Interlocked.Exchange(ref _commandWaiting, 0);
						return;
					} else {
						int routeLength = 0;
						if (int.TryParse(elements [1].Trim(), out routeLength)) {
							// Route downloads always report a length of 100. The parsed value only
							// confirms that the reply is numeric.
							_downloadLength = 100;
							_inDownload = true;
							Log.Info("CyclopsLogger", "Download Flag Set");
							Interlocked.Exchange(ref _commandWaiting, 0);
							return;
						}
					}
				}
				break;

			case CyclopsCommands.ReadSingleMemory:
				if (elements.Length != 2) {
					return;
				}
				// Any two-field reply releases the lock. Only 'e' or 'x' ends the polled download.
				string trimmedResult = elements [1].Trim().ToLower();
				if (trimmedResult == "e" |
				    trimmedResult == "x") {
					//end or end/failed dump
					_inDownload = false;
					DownloadComplete?.Invoke();
				}
				Interlocked.Exchange(ref _commandWaiting, 0);
				return;
			case CyclopsCommands.MemoryErase:
			case CyclopsCommands.RouteErase:
				// Any erase reply, even a malformed one, marks the route IDs for a re-read on the
				// next successful poll.
				_routeRefresh = true;
				if (elements.Length != 2) {
					return;
				}
				trimmedResult = elements [1].Trim().ToLower();
				if (trimmedResult == "e" |
				    trimmedResult == "x") {
					Interlocked.Exchange(ref _commandWaiting, 0);
					return;
				}
				break;
			case CyclopsCommands.ReadInformation:
				if (elements.Length != 4) {
					return;
				}
				_verString = elements [2];
				_calDateString = elements [3];
				CyclopsCode cyclop;
				double version;
				try {
					// The version text is normalised before parsing, and its first character is
					// dropped. Anything that still fails to parse counts as version 1.
					elements [2] = elements [2].Replace('f', '0');
					elements [2] = elements [2].Replace('P', ' ');
					elements [2] = elements [2].Replace('p', ' ');
					elements [2] = elements [2].Replace('l', ' ');
					elements [2] = elements [2].Replace('L', ' ');
					elements [2] = elements [2].Replace('X', '.');
					elements [2] = elements [2].Replace('x', '.');
					version = Double.Parse(elements [2].Substring(1), StaticData.EnglishNumberCulture.NumberFormat);
				} catch {
					version = 1;
				}
				//for some reaon, some verions answer is the whole value without a decimal, EG x390 returns 460 instead of 4.6
				if (version > 100) {
					_softwareVersion = version / 100;
				} else {
					_softwareVersion = version;
				}
				// On the first info read of a connection, the first poll is brought forward to 100
				// ms.
				if (_infoRequestCount < MaxInfoRequestsOnConnect) {
					_commandModeTimer.Change(100, -1); //fist read available
				}

				try {
					char codeChar = elements [1].ToCharArray() [0];
					cyclop = (CyclopsCode)codeChar;
					//ensure valid codes
					if (_allowedCyclopsCodes == null) {
						_allowedCyclopsCodes = (int[])Enum.GetValues(typeof(
							CyclopsCode));
					}
					bool foundMatch = false;
					for (int i = 0; i < _allowedCyclopsCodes.Length; i++) {
						if (codeChar == _allowedCyclopsCodes [i]) {
							foundMatch = true;
							break;
						}
					}
					// An unknown model code leaves the type unchanged and the lock held.
					// ReadInformation then times out.
					if (!foundMatch) {
						break;
					}
				} catch {
					break;
				}

					var previousType = _cyclopsType;
					switch (cyclop) {
					case CyclopsCode.C055:
						_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C055;
						_cyclopsType = CyclopsTypes.C055L;
						break;
					case CyclopsCode.C100:
						_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C100;
						_cyclopsType = CyclopsTypes.C100L;
						break;
					case CyclopsCode.C160:
						_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C160;
						_cyclopsType = CyclopsTypes.C160L;
						break;
					case CyclopsCode.C390:
						_temperatureCorrection.DeviceType = CyclopsTemperatureCorrection.CyclopsTypes.C390;
						_cyclopsType = CyclopsTypes.C390L;
						break;
					}
				// Only a change of type switches the link to async mode and notifies listeners.
				if (previousType != _cyclopsType) {
					_bluetoothComms.RunAsyncMode();
					TypeChanged?.Invoke();
				}
					VersionChange();
				Interlocked.Exchange(ref _commandWaiting, 0);
				break;
				

			}
		}

		/// <summary>create a command string from the command enumerator,</summary>
		private string GetCommandString(CyclopsCommands command)
		{
			return CyclopsCommandStrings[((int)command)];
		}

		/// <summary>gather information needed for synce</summary>
		private void GetCyclopsInfoTask()
		{
			// Retries the info read up to 4 times until a command-capable type is found. Each
			// unanswered try costs an extra 500 ms.
			for (int loops = 0; loops < 4; loops++) {
				Thread.Sleep(120);
				ReadInformation();
				if (SupportsCommands) {
					break;
				} else {
					Thread.Sleep(500);
				}
			}

			if (SupportsCommands) {
				// Up to 6 rounds. Stops as soon as every route ID has been read in a single round.
				for (int loops = 0; loops < 6; loops++) {
					int okCounter = 0;
					for (int i = 0; i < MaxRoutes; i++) {
						if (ReadRouteId(i + 1)) {
							okCounter++;
						}
					}
					if (okCounter == MaxRoutes) {
						break;
					}
					Thread.Sleep(30);
				}
			}
		}

		/// <summary>
		/// Raises the event that indicates the cyclops serial connection state has changed.
		/// </summary>
		private void HandleOnConnectionStateChange()
		{
			Log.Debug("CyclopsLogger", "State changed to: " + _bluetoothComms.ConnectionState.ToString());
			ConnectionStates newState = ConnectionStates.Disconnected;

			var receiverState = _bluetoothComms.ConnectionState;
			switch (receiverState) {
			case BluetoothCyclopsComms.ConnectionStates.Disconnected:
				_cyclopsType = CyclopsTypes.Unknown;
				newState = ConnectionStates.Disconnected;
				// A drop that the app did not request, from a connected state, is reported as Lost
				// instead of Disconnected.
				if (!_disconnectRequest & _cyclopsConnected == ConnectionStates.Connected) {
					newState = ConnectionStates.Lost;
				}
				_commandModeTimer.Change(-1, -1);
				// Listeners waiting on a download are released before the flag is cleared.
				if (_inDownload) {
					DownloadComplete?.Invoke();
				}
				_inDownload = false;
				_overRange = false;
				_underRange = false;
				_timedMode = false;

				break;
			case BluetoothCyclopsComms.ConnectionStates.Connected:
				_softwareVersion = 5;
				_cyclopsType = CyclopsTypes.Unknown;
				newState = ConnectionStates.Connected;
				_emissivity = 1;
				_windowComp = 1;
				_windowCompEnabled = false;
				_commandWaiting = 0;
				_timedMode = false;
				_inDownload = false;
				_overRange = false;
				_underRange = false;

				// Clears only the current MaxRoutes entries. The table is resized once
				// ReadInformation has set the version.
				for (int i = 0; i < MaxRoutes; i++) {
					_routeID [i] = "";
				}
				// Runs on the thread pool because the info and route reads block with sleeps and
				// command waits.
				Task.Run(() => { GetCyclopsInfoTask(); });
				break;
			case BluetoothCyclopsComms.ConnectionStates.Failed:
				newState = ConnectionStates.Disconnected;
				break;
			case BluetoothCyclopsComms.ConnectionStates.Connecting:
				newState = ConnectionStates.Connecting;
				break;
			}
			// ConnectionChanged is raised only when the mapped state actually changes. The Failed
			// state maps to Disconnected.
			if (newState != _cyclopsConnected) {
				_cyclopsConnected = newState;
				ConnectionChanged?.Invoke();
			}
		}
	}
}
