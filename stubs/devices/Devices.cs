// Stand-in for the devices in the field, to run the station beside: a tracker pedestal with
// two radio nodes, on the Lorlarel UDP link, and a UAV sending its position over MAVLink 2.
//   mono Devices.exe [listen port] [--uav LAT,LON] [--home LAT,LON]
// Every second the pedestal sends its position status, general status and a short report for
// each node to 127.0.0.1 on the listen port, and prints and obeys the commands it receives;
// the UAV sends GLOBAL_POSITION_INT and HOME_POSITION (when given) to 127.0.0.1:14550.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BridaFen;

static class Devices
{
    const uint Serial = 4711;
    static readonly object sync = new object();
    static double azimuth = 90;
    static int rotation;
    static byte mode = 1;
    static readonly UdpClient mavlink = new UdpClient();
    static readonly IPEndPoint mavlinkStation = new IPEndPoint(IPAddress.Loopback, gdGCS.MainView.MavlinkPort);

    static void Main(string[] args)
    {
        int port = BridaFen.Properties.Settings.Default.PortListen;
        string uav = null, home = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--uav") uav = args[++i];
            else if (args[i] == "--home") home = args[++i];
            else port = int.Parse(args[i]);
        }
        var station = new IPEndPoint(IPAddress.Loopback, port);
        var pedestal = new UdpClient(0);
        new Thread(() => ReceiveCommands(pedestal)) { IsBackground = true }.Start();
        Console.WriteLine("pedestal {0} sending to port {1}", Serial, port);

        for (ushort seq = 0; ; seq++)
        {
            var messages = new List<LorlarelMessage>();
            lock (sync)
            {
                azimuth = (azimuth + rotation * 5 + 360) % 360;
                var position = new LorlarelMsgPedestalpositionstatus(Serial, seq);
                position.data.azimuth_deg10 = (ushort)Math.Round(azimuth * 10);
                var status = new LorlarelMsgPedestalGeneralStatus(Serial, seq);
                status.data.tracking_mode_status = mode;
                messages.Add(position);
                messages.Add(status);
            }
            for (uint node = 1; node <= 2; node++)
            {
                var report = new LorlarelMsgGUIShortAutomaticStatusReport(Serial, seq);
                report.data.node_MAC = 1000 + node;
                report.data.connected = 1;
                report.data.rssi1 = (sbyte)(-60 - 10 * node);
                report.data.rssi2 = (sbyte)(-65 - 10 * node);
                report.data.range_10m = (ushort)(150 * node);
                messages.Add(report);
            }
            foreach (LorlarelMessage m in messages)
            {
                byte[] b = m.Serialize();
                pedestal.Send(b, b.Length, station);
            }
            if (uav != null) SendMavlink(33, seq, uav, 4, 28);
            if (home != null) SendMavlink(242, seq, home, 0, 60);
            Thread.Sleep(1000);
        }
    }

    static void ReceiveCommands(UdpClient pedestal)
    {
        while (true)
        {
            IPEndPoint from = null;
            LorlarelMessage m = LorlarelMessage.Parse(pedestal.Receive(ref from));
            lock (sync)
            {
                if (m is LorlarelMsgPedestalModeSelect)
                {
                    mode = ((LorlarelMsgPedestalModeSelect)m).data.tracking_mode;
                    rotation = 0;
                    Console.WriteLine("mode {0}", mode < LorlarelMsgPedestalGeneralStatus.TRACKING_MODE.Length ? LorlarelMsgPedestalGeneralStatus.TRACKING_MODE[mode] : mode.ToString());
                }
                else if (m is LorlarelMsgPedestalCommandSet)
                {
                    var c = ((LorlarelMsgPedestalCommandSet)m).data;
                    if (c.command == LorlarelMsgPedestalCommandSet.SET_AZIMUTH)
                    {
                        rotation = 0;
                        azimuth = c.value / 10.0;
                        Console.WriteLine("azimuth {0:F1}", azimuth);
                    }
                    else
                    {
                        rotation = c.command == LorlarelMsgPedestalCommandSet.ROTATE_CW ? 1 : c.command == LorlarelMsgPedestalCommandSet.ROTATE_CCW ? -1 : 0;
                        Console.WriteLine(rotation == 0 ? "stop" : rotation > 0 ? "rotate CW" : "rotate CCW");
                    }
                }
            }
        }
    }

    // A MAVLink 2 frame whose payload holds LAT,LON as degrees times 1e7 at the given offset;
    // HOME_POSITION also gets its time_usec. Trailing zeros are trimmed; the checksum is left 0.
    static void SendMavlink(int msgId, ushort seq, string latLon, int offset, int size)
    {
        string[] parts = latLon.Split(',');
        byte[] payload = new byte[size];
        BitConverter.GetBytes((int)Math.Round(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) * 1e7)).CopyTo(payload, offset);
        BitConverter.GetBytes((int)Math.Round(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * 1e7)).CopyTo(payload, offset + 4);
        if (msgId == 242) BitConverter.GetBytes((ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10).CopyTo(payload, 52);
        int len = size;
        while (len > 1 && payload[len - 1] == 0) len--;
        byte[] frame = new byte[10 + len + 2];
        frame[0] = 0xFD;
        frame[1] = (byte)len;
        frame[4] = (byte)seq;
        frame[5] = 1; // system id
        frame[6] = 1; // component id
        frame[7] = (byte)msgId;
        frame[8] = (byte)(msgId >> 8);
        Array.Copy(payload, 0, frame, 10, len);
        mavlink.Send(frame, frame.Length, mavlinkStation);
    }
}
