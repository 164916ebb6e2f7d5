// Stand-in for GMap.NET (not served by any package registry here): PointLatLng, and a map
// control that draws no tiles (none can be had here) but converts its pixels to latitude and
// longitude on the Web Mercator projection with 256-pixel tiles around its centre Position.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
            notEmpty = true;
        }

        private readonly bool notEmpty;

        public double Lat { get; }
        public double Lng { get; }
        public bool IsEmpty
        {
            get { return !notEmpty; }
        }

        public static bool operator ==(PointLatLng a, PointLatLng b)
        {
            return a.Lat == b.Lat && a.Lng == b.Lng && a.notEmpty == b.notEmpty;
        }

        public static bool operator !=(PointLatLng a, PointLatLng b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is PointLatLng && this == (PointLatLng)obj;
        }

        public override int GetHashCode()
        {
            return Lat.GetHashCode() ^ Lng.GetHashCode();
        }
    }
}

namespace GMap.NET.WindowsForms
{
    public class GMapControl : UserControl
    {
        public GMapControl()
        {
            BackColor = Color.FromArgb(170, 211, 223);
        }

        public PointLatLng Position { get; set; } = new PointLatLng(47.0, 8.0);
        public double Zoom { get; set; } = 12;

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            double size = 256 * Math.Pow(2, Zoom);
            double sin = Math.Sin(Position.Lat * Math.PI / 180);
            double px = (Position.Lng + 180) / 360 * size + x - Width / 2.0;
            double py = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size + y - Height / 2.0;
            double lat = 90 - 360 * Math.Atan(Math.Exp((py / size - 0.5) * 2 * Math.PI)) / Math.PI;
            return new PointLatLng(lat, px / size * 360 - 180);
        }
    }
}
