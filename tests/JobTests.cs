/*
 * End-to-end tests of the main window and its Lorlarel tool window. Each test opens a Station,
 * feeds it Lorlarel messages built by the helpers here, and checks what the named controls show or
 * which messages s.Next returns. MAVLink input goes as raw frames over loopback UDP to port 14550.
 * The tests share Settings.Default, the static MainView fields and real UDP ports, so a port held
 * elsewhere makes them fail.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using BridaFen.Properties;
using gdGCS;
using GMap.NET;
using Xunit;

namespace BridaFen.Tests
{
    /// <summary>One test a job, through the main window as the start builds it.</summary>
    public class JobTests
    {
        const uint Serial = 77;
        /// <summary>
        /// A left press at pixel (10, 20). The map test expects the tracker location to equal the
        /// map's conversion of that same pixel.
        /// </summary>
        static readonly MouseEventArgs Press = new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0);

        static LorlarelMessage Position(ushort azimuth_deg10)
        {
            var m = new LorlarelMsgPedestalpositionstatus(Serial, 0);
            m.data.azimuth_deg10 = azimuth_deg10;
            return m;
        }

        static LorlarelMessage Status(byte mode)
        {
            var m = new LorlarelMsgPedestalGeneralStatus(Serial, 0);
            m.data.tracking_mode_status = mode;
            return m;
        }

        /// <summary>
        /// value defaults to 0, which is what the stop and rotate commands are expected to carry.
        /// </summary>
        static void AssertCommand(LorlarelMessage m, byte command, int value = 0)
        {
            var c = Assert.IsType<LorlarelMsgPedestalCommandSet>(m);
            Assert.Equal(Serial, c.header.serial_number);
            Assert.Equal(command, c.data.command);
            Assert.Equal(value, c.data.value);
        }

        static void AssertMode(LorlarelMessage m, string mode)
        {
            var c = Assert.IsType<LorlarelMsgPedestalModeSelect>(m);
            // A mode code outside TRACKING_MODE throws here and fails the test.
            Assert.Equal(mode, LorlarelMsgPedestalGeneralStatus.TRACKING_MODE[c.data.tracking_mode]);
        }

        static void SendMavlink(int msgId, byte[] payload)
        {
            // Builds a MAVLink 2 frame: a 10-byte header, the payload, and two checksum bytes left
            // zero. Only the magic, the length and the low id byte are set. Incompat flags of zero
            // mean no signature follows.
            byte[] frame = new byte[12 + payload.Length];
            frame[0] = 0xFD;
            frame[1] = (byte)payload.Length;
            frame[7] = (byte)msgId;
            payload.CopyTo(frame, 10);
            using (var udp = new UdpClient())
                udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, MainView.MavlinkPort));
        }

        static byte[] LatLon(double lat, double lon, int offset, int size)
        {
            var p = new byte[size];
            // Degrees times 1e7 as a little-endian int32, truncated rather than rounded. Latitude
            // sits at offset 4 in GLOBAL_POSITION_INT and at offset 0 in HOME_POSITION.
            BitConverter.GetBytes((int)(lat * 1e7)).CopyTo(p, offset);
            BitConverter.GetBytes((int)(lon * 1e7)).CopyTo(p, offset + 4);
            return p;
        }

        [Fact]
        public void StartDocksTheToolWindowBesideTheMapAndListens()
        {
            using (var s = new Station())
            {
                Assert.Equal(DockStyle.Fill, s.On(() => MainView._dockMap.Dock));
                Assert.Same(s.View, s.On(() => MainView._dockMap.Parent));
                Assert.Equal(DockStyle.Right, s.On(() => s.Widget.Dock));
                Assert.Equal("Lorlarel", s.On(() => s.Widget.DockText));
                // The listener binds without address reuse, so a second socket on its port must
                // fail.
                Assert.Throws<SocketException>(() => new UdpClient(Settings.Default.PortListen));
            }
        }

        [Fact]
        public void LiveStatusFillsAzimuthModeAndClients()
        {
            using (var s = new Station())
            {
                s.Send(Position(1234));
                s.Send(Status(2));
                foreach (var node in new[] { 7u, 8u })
                {
                    var r = new LorlarelMsgGUIShortAutomaticStatusReport(Serial, 0);
                    // Node 7 is connected and node 8 is not, so only node 7 should be listed.
                    r.data = new LorlarelMsgGUIShortAutomaticStatusReport.Data { node_MAC = node, connected = (byte)(node == 7 ? 1 : 0), rssi1 = -72, rssi2 = -80, range_10m = 250 };
                    s.Send(r);
                }
                // The rssi values are zero-padded to three digits, and a range_10m of 250 reads as
                // 2.5km.
                Assert.True(Station.WaitFor(() => s.Text("txt_clients").StartsWith("7:-072dBm -080dBm 2.5km\r\n")));
                Assert.DoesNotContain("8:", s.Text("txt_clients"));
                // The position and status were sent before the reports, so they are checked
                // directly once the client list has appeared.
                Assert.Equal("123.4", s.Text("txt_azimuth"));
                Assert.Equal("Manual", s.Text("txt_mode"));
                Assert.True(Station.WaitFor(() => s.On(() => s.Find("darkLabelConnected").BackColor) == Color.Green));

                // Code 9 has no TRACKING_MODE entry and is expected to show as its number.
                s.Send(Status(9));
                Assert.True(Station.WaitFor(() => s.Text("txt_mode") == "9"));
            }
        }

        [Fact]
        public void LinkStateTurnsRedWithItsReason()
        {
            using (var s = new Station())
            {
                Assert.True(Station.WaitFor(() => s.Text("txt_clients").Contains("No antenna data received")));
                s.Send(Status(1));
                Assert.True(Station.WaitFor(() => s.On(() => s.Find("darkLabelConnected").BackColor) == Color.Green));
                // With no further packets, the link is expected to time out within 10 s and turn
                // red.
                Assert.True(Station.WaitFor(() => s.Text("txt_clients").Contains("Connection timeout: "), 10000));
                Assert.Equal(Color.Red, s.On(() => s.Find("darkLabelConnected").BackColor));
            }
            // Holding the port first makes the station's bind fail, which should show as a
            // communication error.
            using (new UdpClient(Settings.Default.PortListen))
            using (var s = new Station())
            {
                Assert.True(Station.WaitFor(() => s.Text("txt_clients").Contains("Communication Error:\n")));
            }
        }

        [Fact]
        public void ListenPortRebindsOnLeave()
        {
            int before = Settings.Default.PortListen, port;
            // Binding port 0 gets a free port from the OS, which is released again before the
            // station rebinds to it.
            using (var free = new UdpClient(0))
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            try
            {
                using (var s = new Station())
                {
                    Control box = s.Find("txtPort");
                    s.Do(() => box.Text = port.ToString());
                    s.Raise(box, "Leave", EventArgs.Empty);
                    Assert.Contains($"New connection on port:{port}", s.Text("txt_clients"));
                    Assert.Equal(port, Settings.Default.PortListen);
                    Assert.Throws<SocketException>(() => new UdpClient(port));
                    // This succeeds only if the old listener was closed when rebinding.
                    new UdpClient(before).Close();

                    // An unparsable port is expected to fail and report the port still in use.
                    s.Do(() => box.Text = "x");
                    s.Raise(box, "Leave", EventArgs.Empty);
                    Assert.Contains($"Failed connection on port:{port}", s.Text("txt_clients"));
                }
            }
            finally
            {
                // PortListen is user-scoped and persisted, so the original value is restored and
                // saved.
                Settings.Default.PortListen = before;
                Settings.Default.Save();
            }
        }

        [Fact]
        public void MapClickPlacesTheTrackerAndEscapeCancels()
        {
            using (var s = new Station())
            {
                LorlarelWidget w = s.Widget;
                Control map = s.On(() => MainView._dockMap.MainMap);
                Cursor cursor = s.On(() => map.Cursor);
                Control pick = s.Find("btn_PosSet");

                s.Raise(pick, "MouseClick", Press);
                Assert.Equal(Cursors.Cross, s.On(() => map.Cursor));
                // Escape is raised on the form, which sees keys first because KeyPreview is set.
                s.Raise(s.View, "KeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal(cursor, s.On(() => map.Cursor));
                s.Raise(map, "MouseDown", Press);
                // A default PointLatLng is empty, so the cancelled pick must leave the location
                // unset.
                Assert.True(s.On(() => w.antennaLocation.IsEmpty));

                int updates = 0;
                s.Do(() => w.OnMarkerUpdate += (o, e) => updates++);
                s.Raise(pick, "MouseClick", Press);
                s.Raise(map, "MouseDown", Press);
                PointLatLng expected = s.On(() => MainView._dockMap.GDMap.MapControl.FromLocalToLatLng(10, 20));
                Assert.Equal(expected, s.On(() => w.antennaLocation));
                Assert.Equal(1, updates);
                Assert.Equal(cursor, s.On(() => map.Cursor));
                Assert.True(Station.WaitFor(() => s.Text("txt_lat") == expected.Lat.ToString("F6") && s.Text("txt_lon") == expected.Lng.ToString("F6")));
            }
        }

        [Fact]
        public void ModeButtonsSelectTheMode()
        {
            using (var s = new Station())
            {
                s.Send(Status(1));
                Assert.True(Station.WaitFor(() => s.Text("txt_mode") == "RSSI"));
                s.Do(() => ((Button)s.Find("btn_manual")).PerformClick());
                // Before any position status has arrived, a mode button is expected to send
                // nothing.
                Assert.Null(s.Next(500));

                s.Send(Position(0));
                Assert.True(Station.WaitFor(() => s.Text("txt_azimuth") == "0.0"));
                s.Do(() => ((Button)s.Find("btn_manual")).PerformClick());
                // Once a position is known, each mode button sends STOP and then the mode select.
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.STOP);
                AssertMode(s.Next(), "Manual");
                s.Do(() => ((Button)s.Find("btn_rssi")).PerformClick());
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.STOP);
                AssertMode(s.Next(), "RSSI");
            }
        }

        [Fact]
        public void RotateButtonsTurnWhilePressed()
        {
            using (var s = new Station())
            {
                s.Send(Position(0));
                Assert.True(Station.WaitFor(() => s.Text("txt_azimuth") == "0.0"));
                Control cw = s.Find("btn_CW"), ccw = s.Find("btn_CCW");
                s.Raise(cw, "MouseDown", Press);
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.ROTATE_CW);
                s.Raise(cw, "MouseUp", Press);
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.STOP);
                s.Raise(ccw, "MouseDown", Press);
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.ROTATE_CCW);
                // Leaving the button stops rotation the same way releasing it does.
                s.Raise(ccw, "MouseLeave", EventArgs.Empty);
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.STOP);

                s.Do(() => ((Button)s.Find("btn_rssi")).PerformClick());
                AssertCommand(s.Next(), LorlarelMsgPedestalCommandSet.STOP);
                AssertMode(s.Next(), "RSSI");
                // In RSSI mode, a release no longer sends STOP.
                s.Raise(cw, "MouseUp", Press);
                Assert.Null(s.Next(500));
            }
        }

        [Fact]
        public void UavPositionGivesBearingRangeAndAim()
        {
            using (var s = new Station())
            {
                s.Send(Status(1));
                byte[] home = LatLon(47.0, 8.0, 0, 60);
                BitConverter.GetBytes(123456UL).CopyTo(home, 52);
                SendMavlink(242, home);
                // A HOME_POSITION with time_usec at offset 52 moves the tracker location to the
                // home point.
                Assert.True(Station.WaitFor(() => s.Text("txt_clients").Contains("using UAV home position")));
                Assert.Equal(new PointLatLng(47.0, 8.0), s.On(() => s.Widget.antennaLocation));

                SendMavlink(33, LatLon(47.0, 8.1, 4, 28));
                // 0.1 degrees of longitude at 47 N is about 7584 m, shown as 7.6km. The bearing is
                // about 89.96, shown as 90.0°.
                Assert.True(Station.WaitFor(() => s.Text("txt_range") == "7.6km"));
                Assert.Equal("90.0°", s.Text("txt_bearing"));

                s.Do(() => ((CheckBox)s.Find("darkCheckBoxUseGps")).Checked = true);
                // With GPS aiming on, nothing is expected until a position status arrives. Then
                // the pedestal is sent SET_AZIMUTH 900, which is the 90.0° bearing times ten.
                Assert.Null(s.Next(3000));
                s.Send(Position(0));
                AssertCommand(s.Next(4000), LorlarelMsgPedestalCommandSet.SET_AZIMUTH, 900);
            }
        }
    }
}
