/*
 * A latitude/longitude point in degrees, with haversine distance and initial bearing computed on a
 * sphere of mean Earth radius.
 */
using System;
using GMap.NET;

namespace Utilities
{
    public class PointLatLngAlt
    {
        const double EarthRadius = 6371000.0;
        const double Deg2Rad = Math.PI / 180.0;

        public double Lat;
        public double Lng;

        public PointLatLngAlt(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public PointLatLngAlt(PointLatLng point) : this(point.Lat, point.Lng)
        {
        }

        /// <summary>
        /// Great-circle distance in metres (haversine).
        /// </summary>
        public double GetDistance(PointLatLngAlt p2)
        {
            double dLat = (p2.Lat - Lat) * Deg2Rad;
            double dLng = (p2.Lng - Lng) * Deg2Rad;
            double a = Math.Pow(Math.Sin(dLat / 2), 2)
                     + Math.Cos(Lat * Deg2Rad) * Math.Cos(p2.Lat * Deg2Rad) * Math.Pow(Math.Sin(dLng / 2), 2);
            // Example: from (47, 8) to (47, 8.1) this gives about 7584 m.
            return EarthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Initial bearing in degrees, 0 to 360 clockwise from north.
        /// </summary>
        public double GetBearing(PointLatLngAlt p2)
        {
            double lat1 = Lat * Deg2Rad, lat2 = p2.Lat * Deg2Rad, dLng = (p2.Lng - Lng) * Deg2Rad;
            double y = Math.Sin(dLng) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLng);
            // Atan2 yields -180 to 180, and adding 360 before the remainder maps -90 to 270. From
            // (47, 8) due east to (47, 8.1) it gives about 89.96.
            return (Math.Atan2(y, x) / Deg2Rad + 360) % 360;
        }
    }
}
