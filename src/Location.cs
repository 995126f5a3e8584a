using System;
using System.Xml;
using System.Xml.Serialization;
using Android.Locations;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// These element names are the stored XML format; renaming one stops previously saved locations
    /// from reading back into that property.
    /// </summary>
    [Serializable, XmlRoot("Location")]
    public class Location
    {
        private string _locName;
        private string _alphaTag;
        private double _locLat;
        private double _locLong;
        private double _locRadius;
        private double _emissivity;
        private double _windowComp;
        private int _id;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; values read from XML then overwrite
        /// these defaults through the setters.
        /// </summary>
        public Location()
        {
            //default is 20m radius
            _locRadius = 20.0;
            _locName = Name;
            _locLat = 0;
            _locLong = 0;
            _id = 0;
            WindowCompEnabled = false;
            WindowCompensation = 1.0;
            Emissivity = 1.0;
            Notes = "";
            Name = "NewLocation";
        }

        /// <summary>
        /// The name field is assigned directly, not through the Name setter, so a name passed here
        /// is kept untrimmed.
        /// </summary>
        public Location(string Name, double Lat, double Lon)
        {
            //default is 20m radius
            _locRadius = 20.0;
            _locName = Name;
            _locLat = Lat;
            _locLong = Lon;
            _id = 0;
            WindowCompEnabled = false;
            WindowCompensation = 1;
            Emissivity = 1;
            Notes = "";
        }
        
        [XmlElement("Name")]
        public string Name
        {
            get { return _locName; }
            set
            {
                // Names are stored trimmed, so " North Bay " is kept as "North Bay".
                _locName = value.Trim();
            }
        }

        [XmlElement("ID")]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The Emissivity setter clamps into [0.1, 1.2], e.g. 1.5 is stored as 1.2 and 0.05 as 0.1.
        /// </summary>
        private const double EmissivityMin = 0.1;
        private const double EmissivityMax = 1.2;

        [XmlElement("Emissivity")]
        public double Emissivity
        {
            get { return _emissivity; }
            set
            {
                _emissivity = value;
                if (_emissivity < EmissivityMin)
                {
                    _emissivity = EmissivityMin;
                }
                if (_emissivity > EmissivityMax)
                {
                    _emissivity = EmissivityMax;
                }
            }
        }

        /// <summary>
        /// Clamped into [0.8, 1.2], e.g. 0.5 is stored as 0.8 and 1.3 as 1.2.
        /// </summary>
        private const double WindowCompMin = 0.8;
        private const double WindowCompMax = 1.2;
        [XmlElement("WindowCorrection")]
        public double WindowCompensation
        {
            get { return _windowComp; }
            set
            {
                _windowComp = value;
                if (_windowComp < WindowCompMin)
                {
                    _windowComp = WindowCompMin;
                }
                if (_windowComp > WindowCompMax)
                {
                    _windowComp = WindowCompMax;
                }
            }
        }

        [XmlElement("WindowEnabled")]
        public bool WindowCompEnabled { get; set; }

        [XmlElement("Notes")]
        public string Notes { get; set; }

        [XmlElement("Tag")]
        public string AlphaTag
        {
            get
            {
                if (_alphaTag == null)
                {
                    // Built from the id on first read. Letters in a custom numeric format are
                    // copied literally, so Id 42 gives "ABCD0042".
                    _alphaTag = Id.ToString("ABCD0000");
                }
                // The getter always returns exactly 8 characters. A short tag is left-padded with
                // spaces, so "AB" becomes six spaces then "AB". A longer one keeps its rightmost
                // 8, so Id 123456 gives "CD123456".
                string str = _alphaTag.PadLeft(10, ' ');
                return str.Substring(str.Length - 8, 8);
            }
            set
            {
                string str = value;
                str.PadLeft(8, ' ');

                //Cap at 8 character
                if (str.Length > 8)
                {
                    // Longer input keeps its first 8 characters, whereas the getter keeps the last
                    // 8.
                    str = str.Substring(0, 8);
                }
                //Must be caps
                str = str.ToUpper();
                //Only Ascii in allowed
                byte[] buf = System.Text.Encoding.ASCII.GetBytes(str);
                int maxI = buf.Length;
                // Only A-Z, 0-9 and space survive upper-casing; anything else becomes a space, so
                // "ab-1" is stored as "AB 1".
                for (int i = 0; i < maxI; i++)
                {
                    byte b = buf[i];
                    //A-Z
                    if ((b >= 'A') && (b <= 'Z'))
                        continue;
                    //0-9
                    if ((b >= '0') && (b <= '9'))
                        continue;
                    //space
                    if (b == ' ')
                        continue;
                    //Anything else is an error, Just replace with space
                    b = (byte)' ';
                    buf[i] = b;
                }
                _alphaTag = System.Text.Encoding.ASCII.GetString(buf);
            }
        }
        [XmlElement("Latitude")]
        public double Latitude
        {
            get { return _locLat; }
            set { _locLat = value; }
        }

        [XmlElement("Longitude")]
        public double Longitude
        {
            get { return _locLong; }
            set { _locLong = value; }
        }

        [XmlElement("Radius")]
        public double Radius
        {
            get { return _locRadius; }
            set
            {
                // Radius is in metres, clamped into [5, 200], e.g. 2 becomes 5 and 500 becomes
                // 200.
                _locRadius = value; if (_locRadius < 5)
                {
                    _locRadius = 5;
                }
                if (_locRadius > 200)
                {
                    _locRadius = 200;
                }
            }
        }

        /// <summary>
        /// Always false outside PRO mode. A point exactly on the radius counts as outside, because
        /// the test is strictly less-than.
        /// </summary>
        public bool IsPointInside(double Lat, double Lon)
        {
            if (!StaticData.PRO_MODE)
            {
                return false;
            }
            float[] results = new float[1];
            // DistanceBetween writes the distance in metres into results[0].
            global::Android.Locations.Location.DistanceBetween(Lat, Lon, _locLat, _locLong, results);
            if (results[0] < _locRadius)
            {
                return true;
            }
            return false;
        }

        public double DistanceTo(double Lat, double Lon)
        {
            float[] results = new float[1];
            global::Android.Locations.Location.DistanceBetween(Lat, Lon, _locLat, _locLong, results);
            return results[0];
        }
    }
}
