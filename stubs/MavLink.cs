// Stand-in for the station's MAVLink link to the vehicle (no MAVLink package is served here,
// and the UAV is a device): it listens on a UDP port on all local addresses and keeps the
// latest GLOBAL_POSITION_INT and HOME_POSITION of MAVLink 1 and 2 frames in CurrentState.
// Other messages are skipped and checksums are not checked.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MAVLink
{
    public class HomePosition
    {
        public ulong TimeUsec;
        public int Latitude;
        public int Longitude;
    }

    public class GlobalPositionInt
    {
        public int Lat;
        public int Lon;
    }

    public class VehicleState
    {
        public HomePosition HomePosition;
        public GlobalPositionInt GlobalPositionInt;
    }

    public class MavlinkConnection
    {
        private readonly UdpClient udp;

        public VehicleState CurrentState { get; } = new VehicleState();

        public MavlinkConnection(int port)
        {
            udp = new UdpClient(port);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void Close()
        {
            udp.Close();
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    Decode(udp.Receive(ref from));
                }
            }
            catch (Exception)
            {
                // the link was closed
            }
        }

        private void Decode(byte[] b)
        {
            int i = 0;
            while (i + 8 <= b.Length)
            {
                bool v2 = b[i] == 0xFD;
                if (!v2 && b[i] != 0xFE)
                {
                    i++;
                    continue;
                }
                int len = b[i + 1], head = v2 ? 10 : 6;
                if (i + head + len > b.Length)
                    return;
                int id = v2 ? b[i + 7] | b[i + 8] << 8 | b[i + 9] << 16 : b[i + 5];
                // MAVLink 2 trims trailing zeros off a payload, so what is past its end reads as zero.
                byte[] p = new byte[Math.Max(len, 60)];
                Array.Copy(b, i + head, p, 0, len);
                if (id == 33)
                    CurrentState.GlobalPositionInt = new GlobalPositionInt { Lat = BitConverter.ToInt32(p, 4), Lon = BitConverter.ToInt32(p, 8) };
                else if (id == 242)
                    CurrentState.HomePosition = new HomePosition { Latitude = BitConverter.ToInt32(p, 0), Longitude = BitConverter.ToInt32(p, 4), TimeUsec = BitConverter.ToUInt64(p, 52) };
                i += head + len + 2 + (v2 && (b[i + 2] & 1) != 0 ? 13 : 0);
            }
        }
    }
}
