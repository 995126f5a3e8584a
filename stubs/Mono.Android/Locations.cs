// Stand-in of the Android host (Mono.Android), not Android: Android.Locations. Fixes come from the host's console
// (`gps <lat> <lon> <accuracy>` calls LocationManager.Fix); DistanceBetween computes as Android does (WGS84 ellipsoid,
// Vincenty's inverse formula).
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        /// <summary>The one location service (what GetSystemService(Context.LocationService) gives).</summary>
        internal static readonly LocationManager Instance = new LocationManager();

        readonly List<ILocationListener> _listeners = new List<ILocationListener>();

        LocationManager() { }

        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            // Provider, minTimeMs and minDistanceM are ignored, so every fix reaches each
            // listener. Android throttles updates by time and distance, and only for the named
            // provider.
            lock (_listeners)
            {
                if (!_listeners.Contains(listener)) _listeners.Add(listener);
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (_listeners) _listeners.Remove(listener);
        }

        /// <summary>Host: a fix, given on the UI thread to every listener registered then.</summary>
        internal static void Fix(double latitude, double longitude, float accuracy)
        {
            var location = new Location(latitude, longitude, accuracy);
            // Only OnLocationChanged is ever called in this stub. Android also calls
            // OnProviderEnabled and OnProviderDisabled when location is switched on or off.
            Host.Post(() =>
            {
                ILocationListener[] listeners;
                lock (Instance._listeners) listeners = Instance._listeners.ToArray();
                foreach (ILocationListener listener in listeners) listener.OnLocationChanged(location);
            });
        }

        /// <summary>Host: forgets every listener (between app starts in one process).</summary>
        internal static void Reset()
        {
            lock (Instance._listeners) Instance._listeners.Clear();
        }
    }

    public class Location : Java.Lang.Object
    {
        internal Location(double latitude, double longitude, float accuracy)
        {
            Latitude = latitude;
            Longitude = longitude;
            Accuracy = accuracy;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public float Accuracy { get; }

        /// <summary>
        /// The distance in metres between two points into results[0], and (when results is long enough) the initial
        /// and final bearings in degrees into results[1] and results[2]: Android's computation.
        /// </summary>
        public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
        {
            if (results == null || results.Length < 1) throw new ArgumentException("results is null or has length < 1");

            const double a = 6378137.0, b = 6356752.3142, f = (a - b) / a;
            const double aSqMinusBSqOverBSq = (a * a - b * b) / (b * b);
            double toRad = Math.PI / 180.0;
            double L = (endLongitude - startLongitude) * toRad;
            double U1 = Math.Atan((1.0 - f) * Math.Tan(startLatitude * toRad));
            double U2 = Math.Atan((1.0 - f) * Math.Tan(endLatitude * toRad));
            double cosU1 = Math.Cos(U1), cosU2 = Math.Cos(U2), sinU1 = Math.Sin(U1), sinU2 = Math.Sin(U2);
            double cosU1cosU2 = cosU1 * cosU2, sinU1sinU2 = sinU1 * sinU2;
            double A = 0, sigma = 0, deltaSigma = 0, sinSigma = 0, cosLambda = 0, sinLambda = 0;

            double lambda = L;
            for (int iter = 0; iter < 20; iter++)
            {
                double lambdaOrig = lambda;
                cosLambda = Math.Cos(lambda);
                sinLambda = Math.Sin(lambda);
                double t1 = cosU2 * sinLambda;
                double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
                double cosSigma = sinU1sinU2 + cosU1cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = sinSigma == 0 ? 0.0 : cosU1cosU2 * sinLambda / sinSigma;
                double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
                double cos2SM = cosSqAlpha == 0 ? 0.0 : cosSigma - 2.0 * sinU1sinU2 / cosSqAlpha;
                double uSquared = cosSqAlpha * aSqMinusBSqOverBSq;
                A = 1 + (uSquared / 16384.0) * (4096.0 + uSquared * (-768 + uSquared * (320.0 - 175.0 * uSquared)));
                double B = (uSquared / 1024.0) * (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
                double C = (f / 16.0) * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha));
                double cos2SMSq = cos2SM * cos2SM;
                deltaSigma = B * sinSigma * (cos2SM + (B / 4.0) * (cosSigma * (-1.0 + 2.0 * cos2SMSq)
                    - (B / 6.0) * cos2SM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SMSq)));
                lambda = L + (1.0 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SM + C * cosSigma * (-1.0 + 2.0 * cos2SM * cos2SM)));
                if (Math.Abs((lambda - lambdaOrig) / lambda) < 1.0e-12) break;
            }

            results[0] = (float)(b * A * (sigma - deltaSigma));
            if (results.Length > 1)
                results[1] = (float)(Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) / toRad);
            if (results.Length > 2)
                results[2] = (float)(Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda) / toRad);
        }
    }
}
