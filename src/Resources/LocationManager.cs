/*
 * Tracks which stored location, if any, contains the latest GPS position. Each call to
 * SetLocationUsingGPS increments a shared counter, and the call that brings it to three starts a
 * background task. That task first rechecks the current location and otherwise scans LocationList
 * for a match. It then stores the matching index, or -1 when none matches, and resets the counter
 * and the running flag. CurrentLocation and IsAtLocation read that stored index.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Webkit;
using Android.Media;
using Android.Views;
using Android.Widget;
using Java.IO;

namespace CyclopsLoggerAndroid.Resources
{
    static class LocationManager
    {
        /// <summary>
        /// Locations are tested in list order, and the first one whose IsPointInside accepts the
        /// point wins.
        /// </summary>
        public static List<Location> LocationList = new List<Location>();
        private const int UPDATE_COUNTS = 3;
        /// <summary>
        /// An index into LocationList, or -1 when no location matched.
        /// </summary>
        private static int _currentLocation;
        /// <summary>
        /// Only the background task resets this to 0, so any calls made before that reset push it
        /// past three and start no further search.
        /// </summary>
        private static int _updateCounter;
        private static volatile bool _checkRunning;

        public static int CurrentLocation
        {
            get { return _currentLocation; }
        }

        /// <summary>
        /// A stale index is cleared to -1 before the test; for example, index 4 with three entries
        /// returns false.
        /// </summary>
        public static bool IsAtLocation
        {
            get 
            {
                if (_currentLocation > LocationList.Count - 1)
                {
                    _currentLocation = -1;
                }

                if (_currentLocation == -1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        static LocationManager()
        {
            _updateCounter = 0;
            _currentLocation = -1;
            _checkRunning = false;

        }

        public static void SetLocationUsingGPS(double GPSlat, double GPSlon)
        {
            // For example, calls one and two only increment the counter, while call three gets 3
            // and starts the search.
            if (System.Threading.Interlocked.Increment(ref _updateCounter) == UPDATE_COUNTS)
            {
                {
                    new System.Threading.Tasks.Task(() =>
                        {
                            //ensures multiple threads of this task doesnt get called
                            if (_checkRunning == true)
                            {
                                return;
                            }
                            _checkRunning = true;

                            //search for next location    
                            int locationFound = -1;
                            //the stored index can be out of range if the list has shrunk
                            if (_currentLocation > LocationList.Count - 1)
                            {
                                _currentLocation = -1;
                            }

                            //quick check if the new lat/lon is in same location as last one
                            if (_currentLocation != -1 && LocationList[_currentLocation].IsPointInside(GPSlat, GPSlon) == true)
                            {
                                //if we are in same location as last update then we dont need to do anything
                                _checkRunning = false;
                                _updateCounter = 0;
                                return;
                            }

                            // The count is read once, before the loop.
                            int locationListLength = LocationList.Count;
                            for (int i = 0; i < locationListLength; i++)
                            {
                                if (LocationList[i].IsPointInside(GPSlat, GPSlon) == true)
                                {
                                    locationFound = i;
                                    break;
                                }
                            }

                            //return
                            _currentLocation = locationFound;

                            // Clearing both values lets the next three updates start a new search.
                            _checkRunning = false;
                            _updateCounter = 0;
                            return;
                        }).Start();

                }
            }

        }
    }
}
