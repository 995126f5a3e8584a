/*
 * Holds the app's persisted settings and cached readings as one XML-serializable object, with a
 * static loader and an instance saver. LoadFromFile returns a default-constructed instance when
 * the file is missing or fails to deserialize, so callers get an object in every case. SaveToFile
 * replaces the file and logs failures instead of throwing. The field initialisers serve both as
 * first-run defaults and as values for elements absent from a loaded file, because XmlSerializer
 * constructs the object before filling it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Android.Util;

namespace CyclopsLoggerAndroid
{
    [Serializable]
    public class SavedSettings
    {
        /// <summary>
        /// Each member is a distinct bit, so any set of columns combines with |. NewestFirst is
        /// stored as a flag alongside the columns.
        /// </summary>
        [Flags]
        public enum DisplayedColumnsFlags
        {
            NoColumns = 0,
            DateTime = 1,
            CyclopsType = 2,
            Instant = 4,
            Average = 8,
            Min = 16,
            Max = 32,
            Unit = 64,
            Emissivity = 128,
            Window = 256,
            Location = 512,
            Notes = 1024,
            Background = 2048,
            NewestFirst = 4096,
            Route = 8192
        };

        /// <summary>
        /// Combines every flag except Route and NoColumns; the bits 1 through 4096 add up to 8191.
        /// </summary>
        public const DisplayedColumnsFlags AllColumns = DisplayedColumnsFlags.DateTime | DisplayedColumnsFlags.CyclopsType |
                                                        DisplayedColumnsFlags.Instant | DisplayedColumnsFlags.Average |
                                                        DisplayedColumnsFlags.Min | DisplayedColumnsFlags.Max |
                                                        DisplayedColumnsFlags.Unit | DisplayedColumnsFlags.Emissivity |
                                                        DisplayedColumnsFlags.Window | DisplayedColumnsFlags.Location |
                                                        DisplayedColumnsFlags.Notes | DisplayedColumnsFlags.Background |
                                                        DisplayedColumnsFlags.NewestFirst;

        //Stuff being saved:
        public DisplayedColumnsFlags displayedColumns = AllColumns;
		public TemperatureUnits.UnitTypes DisplayUnit = TemperatureUnits.UnitTypes.C;

		public bool GpsOn = false;
        public bool OfflineMode = false;

		public List<TemperatureReading> SavedReadings = new List<TemperatureReading>();
		public TemperatureData ReadingData = new TemperatureData();

        public bool LoggerProcessingMode = true;
        public bool UseInstrumentUnits = true;
		public bool DisableUpdateMessages = false;
		public bool LightweightViewMode = false;
		public string OfflineFileName = "";
        public int TimedModeInterval = 5;

		public ActivationData SavedActivation = new ActivationData();

        public static SavedSettings LoadFromFile(string file)
        {
            if (!File.Exists(file))
            {
                Log.Warn("CyclopsLogger", "No settings file found");
                return new SavedSettings();
            }
            // The serializer is created only when the file exists; a missing file returns defaults
            // before this point.
            XmlSerializer serializer = new XmlSerializer(typeof(SavedSettings));

            try
            {
                // The reader prohibits DTD processing and has no resolver, so a file containing a
                // DTD throws and falls back to defaults.
                using (FileStream fs = File.OpenRead(file))
                using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
					return (SavedSettings)serializer.Deserialize(reader);
                }
            }
            catch
            {
                // Any failure, such as malformed XML, is logged and gives defaults; the unreadable
                // file is left on disk.
                Log.Error("CyclopsLogger", "Error loading settings");
                return new SavedSettings();
            }

        }

        public void SaveToFile(string file)
        {
            try
            {
                // The existing file is deleted first because File.OpenWrite does not truncate.
                // Without this, a shorter document would leave the old file's trailing bytes after
                // the new XML.
                if (File.Exists(file))
                    File.Delete(file);

                XmlSerializer serializer = new XmlSerializer(typeof(SavedSettings));
                using FileStream fs = File.OpenWrite(file);
                serializer.Serialize(fs, this);
                fs.Close();
            }
                catch
                {
                //maybe annoying to have a dialog appearing every time the system shuts down abruptly or for some other reason compromises
                //writing settings... Log means we'll still investigate if we need to!
                Log.Error("CyclopsLogger", "Error saving settings");
                }
            }
    }
}
