/*
 * Converts temperatures between Celsius, Fahrenheit, Rankine and Kelvin, holds each logged reading
 * with its device settings and can render it as a delimited text row, and keeps processing state
 * in a form XmlSerializer can write and read. TemperatureData wraps one TemperatureDataXml and
 * handles each value a device reports. It converts the value into the current display unit,
 * updates the instant, average, minimum and maximum figures and the rolling statistics, and then
 * decides, by measurement type, device data mode and logging mode, whether to append a
 * TemperatureReading to the shared readings list. Appends made through LogReading take a spin lock
 * on StaticData.LockObject. Changing the display unit converts the stored figures and replaces
 * every list entry with a converted copy.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Android.Content.Res;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Unit conversion helpers; all conversions pass through Celsius.
    /// </summary>
    public static class TemperatureUnits
    {

        /// <summary>
        /// Each member's underlying int is the character code of its own letter, so the enum value
        /// and its letter map one to one.
        /// </summary>
        [Serializable]
		public enum UnitTypes : int
        {
            C = 'C',
            F = 'F',
            R = 'R',
            K = 'K'
        };

        /// <summary>
        /// Converts in two steps, first to Celsius and then to the target unit. For example, 212 F
        /// becomes (212 - 32) * 5/9 = 100 C, and then 100 + 273.15 = 373.15 K.
        /// </summary>
        public static double Convert(double Temperature, UnitTypes FromUnit, UnitTypes ToUnit)
        {
            // Same units return the input unchanged, so no rounding error from the round trip
            // through Celsius is added.
            if (FromUnit == ToUnit)
                return Temperature;
            
            // Celsius input, and any unit that no case below matches, is used as it stands.
            double cTemp = Temperature;

            switch (FromUnit)
            {
                case UnitTypes.K :
                    cTemp = Temperature - 273.15 ;
                break ;
                
                case UnitTypes.F :
                    cTemp = (Temperature - 32) * (5.0/9.0) ;
                break ;
                    
                case UnitTypes.R :
                    cTemp = (Temperature - 491.67) * (5.0/9.0) ;
                break ;
                
            }

            double returnTemp = cTemp;

            // No case for C, so the Celsius value from the first step is returned as it is.
            switch (ToUnit)
            {
                case UnitTypes.F :
                returnTemp = cTemp * 1.8 + 32;
                break ;
                
                case UnitTypes.K :
                returnTemp = cTemp + 273.15;
                break ;
                
                case UnitTypes.R :
                returnTemp = (cTemp + 273.15) * 1.8;                
                break ;
                
            }

            return returnTemp;   
        }
    }

    /// <summary>
    /// One logged sample: its time, unit, the four temperature figures and the device settings that
    /// were in force when it was taken.
    /// </summary>
    [Serializable]
    public class TemperatureReading
    {
        public DateTime ReadingTime { get; set; }
        public TemperatureUnits.UnitTypes TemperatureUnit { get; set; }
        public CyclopsDevice.CyclopsTypes CyclopsType { get; set; }
        public double ReadingTemperature { get; set; }
        public double AverageTemperature { get; set; }
        public double MinTemperature { get; set; }
        public double MaxTemperature { get; set; }
        public double Emissivity { get; set; }
        public double WindowComp { get; set; }
        public double BackgroundTemp { get; set; }
        public long LocationID { get; set; }
        public bool WindowCompEnabled { get; set; }
        public bool BackgroundCompEnabled { get; set; }
        public bool OutOfRange { get; set; }
        public bool IsMeltMaster { get; set; }
        public string GpsLocationString { get; set; }
        public string LocationName { get; set; }
        public string RouteName { get; set; }
        /// <summary>
        /// Unlike the other members this is a public field, not a property.
        /// </summary>
        public bool hasGpsLocation;
        public string Notes { get; set; }
        

        /// <summary>
        /// Defaults describe an empty Celsius reading with no compensation applied: emissivity 1.0,
        /// window factor 1.0 but disabled, and background 0 but disabled.
        /// </summary>
        public TemperatureReading()
        {
            ReadingTime = DateTime.Now;
            CyclopsType = CyclopsDevice.CyclopsTypes.Unknown;
            TemperatureUnit = TemperatureUnits.UnitTypes.C;
                        
            GpsLocationString = "";
            hasGpsLocation = false;
            
            LocationName = "";
            RouteName = "";
            LocationID = 0;
                        
            Emissivity = 1.0;
            WindowComp = 1.0;
            WindowCompEnabled = false;

            BackgroundTemp = 0.0;
            BackgroundCompEnabled = false;
            
            Notes = "" ;
        }

        /// <summary>
        /// Returns a new object and leaves this one untouched. MemberwiseClone copies every field,
        /// and the temperature fields are then overwritten in the clone. Strings are shared with
        /// the original, which is harmless because strings are immutable.
        /// </summary>
        public TemperatureReading ConvertUnits(TemperatureUnits.UnitTypes NewUnits)
        {            
            TemperatureReading convertedReading = (TemperatureReading)MemberwiseClone();

            // An out-of-range reading carries no usable temperature, so its figures become 0 in
            // every unit instead of being converted; converting them would turn 0 C into 32 F, for
            // example.
            if (OutOfRange)
            {
                convertedReading.ReadingTemperature = 0.0;
                convertedReading.MinTemperature = 0.0;
                convertedReading.MaxTemperature = 0.0;
                convertedReading.AverageTemperature = 0.0;
            }
            else
            {
                convertedReading.ReadingTemperature = TemperatureUnits.Convert(convertedReading.ReadingTemperature, convertedReading.TemperatureUnit, NewUnits);
                convertedReading.MinTemperature = TemperatureUnits.Convert(convertedReading.MinTemperature, convertedReading.TemperatureUnit, NewUnits);
                convertedReading.MaxTemperature = TemperatureUnits.Convert(convertedReading.MaxTemperature, convertedReading.TemperatureUnit, NewUnits);
                convertedReading.AverageTemperature = TemperatureUnits.Convert(convertedReading.AverageTemperature, convertedReading.TemperatureUnit, NewUnits);
            }
            // The background temperature is converted even when the reading is out of range,
            // because it is a device setting and not a measurement.
            convertedReading.BackgroundTemp = TemperatureUnits.Convert(convertedReading.BackgroundTemp, convertedReading.TemperatureUnit, NewUnits);
            // The unit is set last, because the Convert calls above must read the old unit from
            // the clone.
            convertedReading.TemperatureUnit = NewUnits;

            return convertedReading;
        }

        /// <summary>
        /// Builds one row from the columns whose flags are set, in a fixed order. Every column
        /// after the first is written with the separator in front of it. If the DateTime flag is
        /// clear, the row therefore begins with a separator and its first field is empty.
        /// </summary>
        public string ToCSV (SavedSettings.DisplayedColumnsFlags columns)
        {
            string csvText = "";
            // Uses the separator of the current culture, which is a semicolon in cultures whose
            // decimal mark is a comma, so numbers formatted for the same culture don't split into
            // extra fields.
            string listSep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            
            if ((columns & SavedSettings.DisplayedColumnsFlags.DateTime) != 0)
            {
                // Quoted because the short date format of the culture may itself contain the
                // separator character.
                csvText =  "\"" + ReadingTime.ToShortDateString() + " " + ReadingTime.ToString("HH:mm:ss") + "\"";
            }
            
            if ((columns & SavedSettings.DisplayedColumnsFlags.Instant) != 0)
            {
                csvText += listSep + ReadingTemperature.ToString("F1", CultureInfo.CurrentCulture); 
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Average) != 0)
            {
                csvText += listSep + AverageTemperature.ToString("F1", CultureInfo.CurrentCulture);
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Min) != 0)
            {
                csvText += listSep + MinTemperature.ToString("F1", CultureInfo.CurrentCulture);
            }
            
            if ((columns & SavedSettings.DisplayedColumnsFlags.Max) != 0)
            {
                csvText += listSep + MaxTemperature.ToString("F1", CultureInfo.CurrentCulture);
            }

            // always display units, to distinguish C from F
            csvText += listSep + TemperatureUnit.ToString();

            if ((columns & SavedSettings.DisplayedColumnsFlags.Emissivity) != 0)
            {
                csvText += listSep + Emissivity.ToString("F2", CultureInfo.CurrentCulture);
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Window) != 0)
            {
                // A dash marks readings taken without window compensation; the factor is given to
                // three decimals.
                csvText += listSep + (WindowCompEnabled ? WindowComp.ToString("F3", CultureInfo.CurrentCulture) : "-");
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Location) != 0)
            {
                csvText += listSep + LocationName;
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Route) != 0)
            {
                csvText += listSep + RouteName;
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Background) != 0)
            {
                if (BackgroundCompEnabled)
                {
                    // Background is given in whole degrees and only when background correction was
                    // on; otherwise the localized empty-reading text is written.
                    csvText += listSep + BackgroundTemp.ToString("F0");
                }
                else 
                {
                    csvText += listSep + StaticData.ApplicationContext.Resources.GetString(Resource.String.DeviceReadingEmpty);
                }
            }

            if ((columns & SavedSettings.DisplayedColumnsFlags.Notes) != 0)
            {
                // CSV quoting: the text is wrapped in quotes and each quote inside it is doubled,
                // so He said "hi" becomes "He said ""hi""".
                csvText += listSep + "\"" + Notes.Replace("\"", "\"\"") + "\"";
            }

            return csvText;
        }
    }

    /// <summary>
    /// Plain container of the processing state, with public fields so XmlSerializer can write and
    /// restore them. TemperatureData reads and changes these fields directly.
    /// </summary>
    [Serializable]
    public class TemperatureDataXml
    {
        /// <summary>
        /// Continuous logs readings as they arrive, while OnRelease logs one summary when the
        /// trigger is released.
        /// </summary>
        public enum loggingModes {Continuous, OnRelease};
        /// <summary>
        /// The four reading fields are the figures for display and for the next logged record; the
        /// rolling fields accumulate a run of samples that feeds them.
        /// </summary>
        public double readingInstant;
        public double readingMax;
        public double readingAverage;
        public double readingMin;
        public double rollingMax;
        public double rollingMin;
        public double rollingAverage;
        /// <summary>
        /// Running sum and count of the current run; rollingAverage is rollingAccumulator /
        /// rollingCount, recomputed after each sample.
        /// </summary>
        public double rollingAccumulator;
        public int rollingCount;
        public bool loggerProcessing;
        public loggingModes loggingMode;
        /// <summary>
        /// Holds the logged readings. The TemperatureData constructors point it at
        /// StaticData.ReadingsList or fill it in when it is null.
        /// </summary>
        public ObservableCollection<TemperatureReading> temperatureReadingsList; 

        /// <summary>
        /// Reads the whole state from an XML file. Any failure, such as a missing file or XML that
        /// doesn't match, yields a fresh default instance, whose readings list is null and whose
        /// numeric fields are 0.
        /// </summary>
        internal static TemperatureDataXml LoadFromXml(string fileName)
        {
            try
            {                
                using FileStream fs = File.OpenRead(fileName);
                XmlReaderSettings settings = new XmlReaderSettings();
                // Documents that contain a DTD are rejected, and with no resolver set no external
                // resources are fetched while parsing.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                XmlReader reader = XmlReader.Create(fs, settings);
                XmlSerializer deserializer = new XmlSerializer(typeof(TemperatureDataXml));
                TemperatureDataXml xmlInstance = (TemperatureDataXml)deserializer.Deserialize(reader);
                fs.Close();
                return xmlInstance;
            }
            catch (Exception)
            {
                return new TemperatureDataXml();
            }
        }

    }

    /// <summary>
    /// Turns the stream of device values into displayed figures and logged readings, keeping its
    /// state in a TemperatureDataXml.
    /// </summary>
    [Serializable]
    public class TemperatureData
    {        
        /// <summary>
        /// Used only by the Has*Reading checks: values at or below 10 or at or above 10000 count as
        /// absent, in whatever unit is current. The reset value 0 therefore counts as no reading.
        /// </summary>
        private const double READING_MIN_LIMIT = 10;            // ignore readings lower than this
        private const double READING_MAX_LIMIT = 10000;               // higher than this
        /// <summary>
        /// Number of ClassicData samples held back before a trigger is treated as a continuous run
        /// rather than a short pull.
        /// </summary>
        private const int SINGLE_TRIGGER_BUFFER_LENGTH = 3;     // only the instant reading data buffers

        /// <summary>
        /// Holds the first samples of a ClassicData trigger. It is allocated with one spare slot,
        /// but only indexes 0 to SINGLE_TRIGGER_BUFFER_LENGTH - 1 are written, because the overrun
        /// flag stops further writes.
        /// </summary>
        private TemperatureReading[] triggerBuffer;
        private int triggerBufferPointer;
        /// <summary>
        /// Set once the buffer has filled during the current trigger; cleared by ClassicHold, which
        /// ends the trigger.
        /// </summary>
        private bool triggerCountOverrun;
        /// <summary>
        /// True when the last Instant or Statistic value was a Statistic; copied into each
        /// generated reading.
        /// </summary>
        private bool meltMaster;

        private TemperatureDataXml _xmlData;
        /// <summary>
        /// These two indexes mark the first list entry that has not yet been stamped with the
        /// device's current emissivity, and the first not yet stamped with its window settings.
        /// </summary>
        private int _lastEmissUpdate;
        private int _lastWindowUpdate;

        /// <summary>
        /// Unit of every temperature stored in _xmlData and in the readings this object creates. It
        /// is not part of the XML state, so an instance built from loaded data starts at C until
        /// SetTemperatureUnits is called.
        /// </summary>
        private TemperatureUnits.UnitTypes _tUnits = TemperatureUnits.UnitTypes.C;

        public bool loggerProcessing
        {
            get
            {
                return _xmlData.loggerProcessing;
            }

            set
            {
                _xmlData.loggerProcessing = value;
            }
        }

        public double ReadingInstant
        {
            get
            {
                return _xmlData.readingInstant;
            }
        }

        public double ReadingMin
        {
            get 
            {
                return _xmlData.readingMin;
            }
        }

        public double ReadingMax
        {
            get
            {
                return _xmlData.readingMax;
            }
        }

        public TemperatureDataXml.loggingModes LoggingMode
        {
            get
            {
                return _xmlData.loggingMode;
            }

            set
            {
                _xmlData.loggingMode = value;
            }
        }

        internal double ReadingAverage
        {
            get
            {
                return _xmlData.readingAverage;
            }
        }

        /// <summary>
        /// The four Has*Reading checks test whether a displayed figure lies strictly between the
        /// limits; SetTemperatureUnits relies on them to leave zeroed figures at 0.
        /// </summary>
        internal bool HasMinReading
        {
            get
            {
                return (_xmlData.readingMin > READING_MIN_LIMIT && _xmlData.readingMin < READING_MAX_LIMIT);
            }
        }

        internal bool HasMaxReading
        {
            get
            {
                return (_xmlData.readingMax > READING_MIN_LIMIT && _xmlData.readingMax < READING_MAX_LIMIT);
            }
        }

        internal bool HasAvgReading
        {
            get
            {
                return (_xmlData.readingAverage > READING_MIN_LIMIT && _xmlData.readingAverage < READING_MAX_LIMIT);
            }
        }

        internal bool HasInstantReading
        {
            get
            {
                return (_xmlData.readingInstant > READING_MIN_LIMIT && _xmlData.readingInstant < READING_MAX_LIMIT);
            }
        }

        /// <summary>
        /// Makes the state use the shared StaticData.ReadingsList again, in place of whatever
        /// collection it held.
        /// </summary>
        internal void RepointDataList()
        {
            _xmlData.temperatureReadingsList = StaticData.ReadingsList;
        }

        /// <summary>
        /// Fresh state: logging on, Continuous mode, and the rolling minimum and maximum set at
        /// opposite extremes so that the first sample replaces both.
        /// </summary>
        internal TemperatureData ()
        {
            _xmlData = new TemperatureDataXml();            

            _xmlData.readingAverage = 0;
            _xmlData.rollingMax = Single.MinValue;
            _xmlData.rollingMin = Single.MaxValue;
            _xmlData.loggingMode = TemperatureDataXml.loggingModes.Continuous;
            loggerProcessing = true;
            _xmlData.temperatureReadingsList = StaticData.ReadingsList;
			triggerBufferPointer = 0;
			triggerBuffer = new TemperatureReading[SINGLE_TRIGGER_BUFFER_LENGTH + 1];
				
		    triggerCountOverrun = false;
        }

        /// <summary>
        /// Wraps loaded state. The rolling fields and the trigger pointer keep the loaded values,
        /// and a null list, which LoadFromXml returns on failure, is replaced by an empty
        /// collection.
        /// </summary>
        internal TemperatureData (TemperatureDataXml xmlData)
        {
            _xmlData = xmlData;
            triggerBuffer = new TemperatureReading[SINGLE_TRIGGER_BUFFER_LENGTH + 1];

            if (_xmlData.temperatureReadingsList == null)
                _xmlData.temperatureReadingsList = new ObservableCollection<TemperatureReading>();
        }

        /// <summary>
        /// Only figures inside the valid range are converted, because zeros that mean no reading
        /// must stay 0 and not become 32 F or 273.15 K.
        /// </summary>
        internal void SetTemperatureUnits(TemperatureUnits.UnitTypes NewUnits)
        {
            if (HasAvgReading)
                _xmlData.readingAverage = TemperatureUnits.Convert(_xmlData.readingAverage, _tUnits, NewUnits);
            
            if (HasMinReading)
                _xmlData.readingMin = TemperatureUnits.Convert(_xmlData.readingMin, _tUnits, NewUnits);

            if (HasMaxReading)
                _xmlData.readingMax = TemperatureUnits.Convert(_xmlData.readingMax ,_tUnits, NewUnits);

            if (HasInstantReading)
                _xmlData.readingInstant = TemperatureUnits.Convert(_xmlData.readingInstant, _tUnits, NewUnits);

            // The rolling run is restarted, so samples in two different units are never averaged
            // together.
            _xmlData.rollingMax = Double.MinValue;
            _xmlData.rollingMin = Double.MaxValue;
            _xmlData.rollingAverage = 0;
            _xmlData.rollingCount = 0;
            _xmlData.rollingAccumulator = 0;
        

            // If there is no list the method returns here, before _tUnits is assigned, so the
            // stored unit stays the old one.
            if (_xmlData.temperatureReadingsList == null)
                return;

            for (int i = 0; i < _xmlData.temperatureReadingsList.Count; i++)
            {
                // ConvertUnits returns a new object; assigning it by index replaces the entry,
                // which makes the ObservableCollection raise a Replace change for that slot.
                _xmlData.temperatureReadingsList[i] = _xmlData.temperatureReadingsList[i].ConvertUnits(NewUnits);
            }

            // Assigned last, because every Convert call above needs the old unit as its source.
            _tUnits = NewUnits;
        }

        /// <summary>
        /// Shows the rolling statistics together with the newest logged temperature. The list must
        /// not be empty, or indexing Count - 1 throws.
        /// </summary>
        internal void UpdateActiveToRolling()
        {
            _xmlData.readingInstant = _xmlData.temperatureReadingsList[_xmlData.temperatureReadingsList.Count - 1].ReadingTemperature;
            _xmlData.readingAverage = _xmlData.rollingAverage;
            _xmlData.readingMax = _xmlData.rollingMax;
            _xmlData.readingMin = _xmlData.rollingMin;
        }

        /// <summary>
        /// Appends a finished reading and makes its four figures the displayed ones; no conversion
        /// is done, so the reading should already be in the current unit.
        /// </summary>
        internal void AddReading (TemperatureReading reading)
        {
            _xmlData.temperatureReadingsList.Add(reading);
            
            _xmlData.readingInstant = reading.ReadingTemperature;
            _xmlData.readingAverage = reading.AverageTemperature;
            _xmlData.readingMax = reading.MaxTemperature;
            _xmlData.readingMin = reading.MinTemperature;
        }

        /// <summary>
        /// Handles one value from the device. The value is zeroed if the device is out of range,
        /// otherwise converted to the current unit. Then either the processing branch runs (logger
        /// on, or an Advanced timed or burst mode) or the branch for a disabled logger, each
        /// dispatching on the measurement type.
        /// </summary>
        internal void AddReading (double Reading, CyclopsDevice.MeasurementTypes MeasureType, CyclopsDevice.DataModes DataMode, CyclopsDevice Device)
        {
            if (Device.UnderRange || Device.OverRange)
            {
                Reading = 0;
            }
            else
            {            
                Reading = TemperatureUnits.Convert(Reading, Device.TemperatureUnit, _tUnits);
            }

            // A device that supports commands reports its own settings, so every reading already
            // logged is treated as stamped and no back-fill happens for it.
            if (Device.SupportsCommands)
            {
                    _lastEmissUpdate = _xmlData.temperatureReadingsList.Count;
                    _lastWindowUpdate = _xmlData.temperatureReadingsList.Count;
            }

            // AdvancedTimed and AdvancedBurst values are processed even when the logger is off.
            if (loggerProcessing || DataMode == CyclopsDevice.DataModes.AdvancedTimed || DataMode == CyclopsDevice.DataModes.AdvancedBurst)
            {
                // A Window or Emissivity message carries new device settings. They are written
                // into each reading logged since the last such message, so readings taken before
                // the settings arrived still record them.
                if (MeasureType == CyclopsDevice.MeasurementTypes.Window || MeasureType == CyclopsDevice.MeasurementTypes.Emissivity)
                {
                    while (_lastEmissUpdate < _xmlData.temperatureReadingsList.Count)
                    {
                        TemperatureReading r = _xmlData.temperatureReadingsList[_lastEmissUpdate];
                        r.Emissivity = Device.Emissivity;                        

                        // The reading is a reference type, so the change is already in the list.
                        // Reassigning the slot raises a Replace notification, so views bound to
                        // the collection refresh.
                        _xmlData.temperatureReadingsList[_lastEmissUpdate] = r;
                        
                        _lastEmissUpdate++;
                    }

                    while (_lastWindowUpdate < _xmlData.temperatureReadingsList.Count)
                    {
                        TemperatureReading r = _xmlData.temperatureReadingsList[_lastWindowUpdate];
                        r.WindowComp = Device.WindowComp;
                        r.WindowCompEnabled = Device.WindowCompEnabled;

                        _xmlData.temperatureReadingsList[_lastWindowUpdate] = r;
                        
                        _lastWindowUpdate++;
                    }

                    // After the loops both indexes equal Count; stating it again keeps both
                    // markers at the end of the list.
                    _lastEmissUpdate = _xmlData.temperatureReadingsList.Count;
                    _lastWindowUpdate = _xmlData.temperatureReadingsList.Count;

                }
                else if (MeasureType == CyclopsDevice.MeasurementTypes.Instant || MeasureType == CyclopsDevice.MeasurementTypes.Statistic)
                {
                    // Instant and Statistic values share one path; Statistic readings are flagged
                    // and, on hold, logged with average, max and min cleared.
                    meltMaster = (MeasureType == CyclopsDevice.MeasurementTypes.Statistic) ? true : false; 
                    // ClassicHold ends a trigger. It logs one record unless a Continuous run has
                    // already logged its samples, and then clears all trigger and rolling state so
                    // the next trigger starts fresh.
                    if (DataMode == CyclopsDevice.DataModes.ClassicHold)
                    {
                        // Records are logged when the trigger was short (the buffer never filled)
                        // or in OnRelease mode. Example: OnRelease with four data samples buffers
                        // three, logs nothing, and the hold then logs one record carrying the
                        // rolling statistics of all samples.
                        if (!triggerCountOverrun || _xmlData.loggingMode == TemperatureDataXml.loggingModes.OnRelease)
                        {
                            if (Reading < _xmlData.rollingMin) _xmlData.rollingMin = Reading;
                            if (Reading > _xmlData.rollingMax) _xmlData.rollingMax = Reading;
                            _xmlData.rollingAccumulator += Reading;
                            _xmlData.rollingCount++;
                            _xmlData.rollingAverage = (_xmlData.rollingAccumulator) / _xmlData.rollingCount;

                            _xmlData.readingAverage = _xmlData.rollingAverage;
                            _xmlData.readingInstant = Reading;
                            _xmlData.readingMax = _xmlData.rollingMax;
                            _xmlData.readingMin = _xmlData.rollingMin;

                            // The figures are cleared after they were mirrored to the display, and
                            // before LogReading, so the logged record holds only the instant
                            // value.
                            if (MeasureType == CyclopsDevice.MeasurementTypes.Statistic)
                            {
                                _xmlData.readingAverage = 0;
                                _xmlData.readingMax = 0;
                                _xmlData.readingMin = 0;
                            }

                            LogReading(Device);
                        }
                        triggerCountOverrun = false;
                        triggerBufferPointer = 0;
                        _xmlData.rollingMax = Double.MinValue;
                        _xmlData.rollingMin = Double.MaxValue;
                        _xmlData.rollingAverage = 0;
                        _xmlData.rollingCount = 0;
                        _xmlData.rollingAccumulator = 0;
                    }
                    else
                    {
                        // Every non-hold sample extends the rolling run. Example: accumulator 50
                        // over 2 samples plus a reading of 30 gives 80 / 3, an average of about
                        // 26.67.
                        if (Reading < _xmlData.rollingMin) _xmlData.rollingMin = Reading;
                        if (Reading > _xmlData.rollingMax) _xmlData.rollingMax = Reading;
                        _xmlData.rollingAccumulator += Reading;
                        _xmlData.rollingCount++;
                        _xmlData.rollingAverage = (_xmlData.rollingAccumulator) / _xmlData.rollingCount;

                        _xmlData.readingInstant = Reading;
                        _xmlData.readingAverage = _xmlData.rollingAverage;
                        _xmlData.readingMax = _xmlData.rollingMax;
                        _xmlData.readingMin = _xmlData.rollingMin;

                        // ClassicData holds the first samples back. In Continuous mode, with
                        // samples a, b, c, d, the samples a and b are buffered, c fills the buffer
                        // and all three are logged, and d is logged directly.
                        if (DataMode == CyclopsDevice.DataModes.ClassicData)
                        {
                            if (!triggerCountOverrun)
                            {
                                // Allocated here if missing, because the Serializable type may be
                                // restored without running either constructor.
                                if (triggerBuffer == null)
                                    triggerBuffer = new TemperatureReading[SINGLE_TRIGGER_BUFFER_LENGTH + 1];
                                // Each buffered reading is a snapshot of the display at this
                                // moment, including the rolling statistics so far.
                                triggerBuffer[triggerBufferPointer++] = GenerateReading(Device);
                                if (triggerBufferPointer == SINGLE_TRIGGER_BUFFER_LENGTH)
                                {
                                    triggerCountOverrun = true;
                                    // In OnRelease mode the buffer is left unlogged; the following
                                    // ClassicHold logs the single summary record.
                                    if (_xmlData.loggingMode == TemperatureDataXml.loggingModes.Continuous)
                                    {
                                        for (int i = 0; i < SINGLE_TRIGGER_BUFFER_LENGTH; i++)
                                        {
                                            LogReading(triggerBuffer[i]);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Once the buffer is full, Continuous mode logs every further
                                // sample and OnRelease logs none until the hold.
                                if (_xmlData.loggingMode == TemperatureDataXml.loggingModes.Continuous)
                                {
                                    LogReading(Device);
                                }
                            }
                        }
                        else
                        {
                            // The other modes that reach here, the Advanced ones, log every
                            // sample.
                            LogReading(Device);
                        }
                    }
                }
                else
                {
                    // Average, Peak, Valley and any other type: every figure and the rolling run
                    // are cleared, and only the field that matches the type receives the value.
                    _xmlData.readingInstant = 0;
                    _xmlData.readingMax = 0;
                    _xmlData.readingMin = 0;
                    _xmlData.readingAverage = 0;
                    _xmlData.rollingMax = Double.MinValue;
                    _xmlData.rollingMin = Double.MaxValue;
                    _xmlData.rollingAverage = 0;
                    _xmlData.rollingCount = 0;
                    _xmlData.rollingAccumulator = 0;

                    switch(MeasureType)
                    {
                        case CyclopsDevice.MeasurementTypes.Average :
                            _xmlData.readingAverage = Reading;
                        break;

                        case CyclopsDevice.MeasurementTypes.Peak :
                            _xmlData.readingMax = Reading;
                        break;

                        case CyclopsDevice.MeasurementTypes.Valley :
                            _xmlData.readingMin = Reading;
                        break;
                    }

                    // Same trigger rules as the Instant path, but without rolling statistics,
                    // because each record carries only the one value.
                    if (DataMode == CyclopsDevice.DataModes.ClassicHold)
                    {
                        if (!triggerCountOverrun || _xmlData.loggingMode == TemperatureDataXml.loggingModes.OnRelease)
                            LogReading(Device);

	                    triggerCountOverrun = false;
	                    triggerBufferPointer = 0;
                    }
                    else if (DataMode == CyclopsDevice.DataModes.ClassicData)
                    {
                        // Both constructors allocate the buffer, so it is used here without the
                        // null check of the Instant path.
                        if (!triggerCountOverrun)
                        {
                            triggerBuffer[triggerBufferPointer++] = GenerateReading(Device);
                            if (triggerBufferPointer == SINGLE_TRIGGER_BUFFER_LENGTH)
                            {
                                triggerCountOverrun = true;
                                if (_xmlData.loggingMode == TemperatureDataXml.loggingModes.Continuous)
                                {
                                    for (int i = 0; i < SINGLE_TRIGGER_BUFFER_LENGTH; i++)
                                    {
                                        LogReading(triggerBuffer[i]);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (_xmlData.loggingMode == TemperatureDataXml.loggingModes.Continuous)
                                LogReading(Device);
                        }
                    }
                    else
                    {
                        // Logs every sample for the other modes that reach here.
                        LogReading(Device);
                    }

                }
            }
            else /* Logger Disabled */
            {
                // With the logger off, values are only displayed, except in the hold and burst
                // modes, which still log one record each.
                switch (MeasureType)
                {
                    case CyclopsDevice.MeasurementTypes.Instant:
                    case CyclopsDevice.MeasurementTypes.Statistic:
                        switch (DataMode)
                        {
                            // ClassicData clears the other figures, so only the current
                            // measurement is shown.
                            case CyclopsDevice.DataModes.ClassicData:
                                _xmlData.readingMin = 0;
                                _xmlData.readingMax = 0;
                                _xmlData.readingAverage = 0;
                                _xmlData.readingInstant = Reading;
                                break;

                            // Advanced data and packet modes update only their own figure, so the
                            // display builds up values from several measurement types.
                            case CyclopsDevice.DataModes.AdvancedData:
                            case CyclopsDevice.DataModes.AdvancedPacket:
                                _xmlData.readingInstant = Reading;
                                break;

                            // A hold logs a record carrying the displayed figures, including ones
                            // left over from earlier messages.
                            case CyclopsDevice.DataModes.ClassicHold:
                            case CyclopsDevice.DataModes.AdvancedBurst:
                                _xmlData.readingInstant = Reading;
                                LogReading(Device);
                                break;
                        }
                    break;

                    case CyclopsDevice.MeasurementTypes.Peak:
                        switch (DataMode)
                        {
                            case CyclopsDevice.DataModes.ClassicData:
                                _xmlData.readingMin = 0;
                                _xmlData.readingMax = Reading;
                                _xmlData.readingAverage = 0;
                                _xmlData.readingInstant = 0;
                                break;
                            
                            case CyclopsDevice.DataModes.AdvancedData:
                            case CyclopsDevice.DataModes.AdvancedPacket:
                                _xmlData.readingMax = Reading;
                                break;
                            
                            case CyclopsDevice.DataModes.ClassicHold:
                            case CyclopsDevice.DataModes.AdvancedBurst:
                                _xmlData.readingMax = Reading;
                                LogReading(Device);
                                break;
                        }
                    break;                    
                    
                    case CyclopsDevice.MeasurementTypes.Valley:
                        switch (DataMode)
                        {
                            case CyclopsDevice.DataModes.ClassicData:
                                _xmlData.readingMin = Reading;
                                _xmlData.readingMax = 0;
                                _xmlData.readingAverage = 0;
                                _xmlData.readingInstant = 0;
                                break;
                            
                            case CyclopsDevice.DataModes.AdvancedData:
                            case CyclopsDevice.DataModes.AdvancedPacket:
                                _xmlData.readingMin = Reading;
                                break;
                            
                            case CyclopsDevice.DataModes.ClassicHold:
                            case CyclopsDevice.DataModes.AdvancedBurst:
                                _xmlData.readingMin = Reading;
                                LogReading(Device);
                                break;
                        }
                    break;

                    case CyclopsDevice.MeasurementTypes.Average:
                        switch (DataMode)
                        {
                            case CyclopsDevice.DataModes.ClassicData:
                                _xmlData.readingMin = 0;
                                _xmlData.readingMax = 0;
                                _xmlData.readingAverage = Reading;
                                _xmlData.readingInstant = 0;
                                break;
                            
                            case CyclopsDevice.DataModes.AdvancedData:
                            case CyclopsDevice.DataModes.AdvancedPacket:
                                _xmlData.readingAverage = Reading;
                                break;
                            
                            case CyclopsDevice.DataModes.ClassicHold:
                            case CyclopsDevice.DataModes.AdvancedBurst:
                                _xmlData.readingAverage = Reading;
                                LogReading(Device);
                                break;
                        }
                    break;

                    // The record is logged first and then stamped by the loops below, so it too
                    // receives the new emissivity and window settings.
                    case CyclopsDevice.MeasurementTypes.Window:
                        LogReading(Device);

                        while (_lastEmissUpdate < _xmlData.temperatureReadingsList.Count)
                        {
                            TemperatureReading r = _xmlData.temperatureReadingsList[_lastEmissUpdate];
                            r.Emissivity = Device.Emissivity;                        

                            _xmlData.temperatureReadingsList[_lastEmissUpdate] = r;
                            
                            _lastEmissUpdate++;
                        }

                        while (_lastWindowUpdate < _xmlData.temperatureReadingsList.Count)
                        {
                            TemperatureReading r = _xmlData.temperatureReadingsList[_lastWindowUpdate];
                            r.WindowComp = Device.WindowComp;
                            r.WindowCompEnabled = Device.WindowCompEnabled;

                            _xmlData.temperatureReadingsList[_lastWindowUpdate] = r;
                            
                            _lastWindowUpdate++;
                        }

                        _lastEmissUpdate = _xmlData.temperatureReadingsList.Count;
                        _lastWindowUpdate = _xmlData.temperatureReadingsList.Count;                        
                    break;
                    
                    // Emissivity messages, and any other type, change nothing while the logger is
                    // off.
                    default:
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a sample to the rolling run and displays the result without logging it; this is the
        /// same update that the processing branch of AddReading performs.
        /// </summary>
        internal void AddRolling (double Reading)
        {      
			if (Reading < _xmlData.rollingMin) _xmlData.rollingMin = Reading;
			if (Reading > _xmlData.rollingMax) _xmlData.rollingMax = Reading;
			
            _xmlData.rollingAccumulator += Reading;
            _xmlData.rollingCount++;
            _xmlData.rollingAverage = (_xmlData.rollingAccumulator) / _xmlData.rollingCount;
			
			_xmlData.readingInstant = Reading;
			_xmlData.readingAverage = _xmlData.rollingAverage;
			_xmlData.readingMax = _xmlData.rollingMax;
			_xmlData.readingMin = _xmlData.rollingMin;
        }

        /// <summary>
        /// Snapshots the current display figures into a new reading and appends it to the list
        /// under the shared lock.
        /// </summary>
        private void LogReading(CyclopsDevice Device)
        {
            TemperatureReading newReading = GenerateReading(Device);

            // Interlocked.Exchange writes 1 and returns the old value. A returned 1 means another
            // holder has the lock, so the loop waits in 1 ms sleeps until the flag reads 0 and
            // then tries to take it again.
            while(Interlocked.Exchange(ref StaticData.LockObject, 1) == 1)
            {                        
                // spin until lock achieved
                while (StaticData.LockObject == 1)
                {
                    Thread.Sleep(1);
                }
            }            
            // The reading is built before the lock is taken, so the lock is held only for the Add.
            _xmlData.temperatureReadingsList.Add(newReading);
            // Writing 0 releases the lock so that other users of the same flag can proceed.
            Interlocked.Exchange(ref StaticData.LockObject, 0);
        }
        
        /// <summary>
        /// Appends an already built reading, such as a buffered trigger sample, using the same lock
        /// protocol as the overload above.
        /// </summary>
        private void LogReading(TemperatureReading rdg)
        {
            while(Interlocked.Exchange(ref StaticData.LockObject, 1) == 1)
            {                        
                // spin until lock achieved
                while (StaticData.LockObject == 1)
                {
                    Thread.Sleep(1);
                }
            }            
            _xmlData.temperatureReadingsList.Add(rdg);
            Interlocked.Exchange(ref StaticData.LockObject, 0);
        }

        /// <summary>
        /// Creates a reading from the current display figures and unit, with location fields blank
        /// and the compensation settings read from the device.
        /// </summary>
        private TemperatureReading GenerateReading(CyclopsDevice Device)
        {
            TemperatureReading newReading = new TemperatureReading();

            newReading.ReadingTime = DateTime.Now;
            newReading.ReadingTemperature = _xmlData.readingInstant;
            newReading.MinTemperature = _xmlData.readingMin;
            newReading.MaxTemperature = _xmlData.readingMax;
            newReading.AverageTemperature = _xmlData.readingAverage;
            newReading.TemperatureUnit = _tUnits;
            newReading.CyclopsType = Device.CyclopsType;
            newReading.GpsLocationString = "";
            newReading.hasGpsLocation = false;
            newReading.LocationID = 0;
            newReading.LocationName = "" ;
            newReading.Emissivity = Device.Emissivity;
            newReading.WindowComp = Device.WindowComp;
            newReading.WindowCompEnabled = Device.WindowCompEnabled;
            newReading.BackgroundCompEnabled = Device.BackgroundCorrectionEnabled;
            // Background temperature is given in the device's own unit, so it is converted to the
            // current unit like the readings.
            newReading.BackgroundTemp = TemperatureUnits.Convert(Device.BackgroundTemperature, Device.TemperatureUnit, _tUnits);
            newReading.IsMeltMaster = meltMaster;
            newReading.Notes = "";
            // Out-of-range state comes from the device flags; the temperature figures were already
            // zeroed by AddReading for such values.
            newReading.OutOfRange = Device.UnderRange || Device.OverRange;

            return newReading;
        }

        /// <summary>
        /// Returns the wrapped state object itself, not a copy, so anything written to it,
        /// including by XmlSerializer, acts on this instance.
        /// </summary>
        public TemperatureDataXml GetXMLClass()
        {
            return _xmlData;
        }

    }
}
