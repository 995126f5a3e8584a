using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;


namespace CyclopsLoggerAndroid {
  /// <summary>
  /// Represents a full temperature logging route with multiple locations
  /// </summary>
  [Serializable(), XmlRootAttribute("Route")]
  public class Route {

    /// <summary>
    /// Name of the route
    /// </summary>
    [XmlElementAttribute("Name")]
    public string RouteName { get; set; }

    /// <summary>
    /// Unique id string built from the creation date, time and route number
    /// </summary>
    private String _routeID;
    [XmlElementAttribute("UIDString")]
    public String UidString
    {
        get { return _routeID; }
        set { _routeID = value; }
    }

    /// <summary>
    /// In range 1-9
    /// </summary>
    private int _idNumber;
    [XmlElementAttribute("ID")]
    public int ID
    {
        get { return _idNumber; }
        set { _idNumber = value; }
    }

    /// <summary>
    /// The list of locations in this route
    /// </summary>
    [XmlElementAttribute("Locations")]
    public ObservableCollection<Location> LocationList;

    /// <summary>
    /// Constructor
    /// </summary>
    public Route() {

      LocationList = new ObservableCollection<Location>();

      RouteName = "NewRoute";
      _routeID = "";
      // Runs while ID is still 0, so a new route's UID ends in "000". Setting ID later does not
      // change the UID unless CreateUidString is called again.
      CreateUidString();
    }

    /// <summary>
    /// Builds the UID string from the current date, time and the three-digit route number
    /// </summary>
    public void CreateUidString() {
        // The short date and time formats follow the current culture, so the UID layout varies by
        // device locale.
        string s1 = System.DateTime.Now.ToShortDateString();
        string s2 = System.DateTime.Now.ToShortTimeString();
        // D3 pads the number to three digits, e.g. ID 7 gives "007".
        _routeID = s1 + s2 + _idNumber.ToString("D3");
    }
  }
}
