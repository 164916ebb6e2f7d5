/*
 * Checks that each pedestal and GUI message type comes back from Serialize and Parse with the same
 * type, header and payload. It also checks that empty, unrecognised or truncated datagrams parse
 * to null, and that bearing and distance from a fixed point match hand-computed values.
 */
using System.Linq;
using Utilities;
using Xunit;

namespace BridaFen.Tests
{
    /// <summary>The rules that the jobs rest on: the wire format and the geodesy.</summary>
    public class RuleTests
    {
        [Fact]
        public void EveryMessageSurvivesSerializeAndParse()
        {
            // Every message gets fields set to values other than zero, so a field dropped or
            // misplaced in the round trip would show in the assertions below.
            var position = new LorlarelMsgPedestalpositionstatus(5, 6);
            position.data.azimuth_deg10 = 3599;
            var status = new LorlarelMsgPedestalGeneralStatus(5, 6);
            status.data.tracking_mode_status = 2;
            var report = new LorlarelMsgGUIShortAutomaticStatusReport(5, 6);
            report.data = new LorlarelMsgGUIShortAutomaticStatusReport.Data { node_MAC = 0xDEADBEEF, connected = 1, rssi1 = -72, rssi2 = -128, range_10m = 65535 };
            var mode = new LorlarelMsgPedestalModeSelect(5, 6, 0);
            mode.RSSI();
            var command = new LorlarelMsgPedestalCommandSet(5, 6, 0, 0);
            // 359.94 degrees is 3599.4 tenths, and the assertion below expects the stored value to
            // come back as 3599.
            command.SetAzimuth(359.94);

            Assert.Equal(3599, ((LorlarelMsgPedestalpositionstatus)RoundTrip(position)).data.azimuth_deg10);
            Assert.Equal(2, ((LorlarelMsgPedestalGeneralStatus)RoundTrip(status)).data.tracking_mode_status);
            Assert.Equal(report.data, ((LorlarelMsgGUIShortAutomaticStatusReport)RoundTrip(report)).data);
            Assert.Equal(mode.data, ((LorlarelMsgPedestalModeSelect)RoundTrip(mode)).data);
            Assert.Equal(3599, ((LorlarelMsgPedestalCommandSet)RoundTrip(command)).data.value);
        }

        static LorlarelMessage RoundTrip(LorlarelMessage m)
        {
            // Besides the payload checks in the caller, each round trip must keep the runtime type
            // and an equal header, and must yield a message that reports IsValid.
            LorlarelMessage back = LorlarelMessage.Parse(m.Serialize());
            Assert.IsType(m.GetType(), back);
            Assert.Equal(m.header, back.header);
            Assert.True(back.IsValid);
            return back;
        }

        [Fact]
        public void UnknownOrShortDatagramsParseToNull()
        {
            byte[] report = new LorlarelMsgGUIShortAutomaticStatusReport(5, 6).Serialize();
            Assert.Null(LorlarelMessage.Parse(new byte[0]));
            Assert.Null(LorlarelMessage.Parse(new byte[] { 99, 5, 0, 0, 0, 6, 0, 1 }));
            // Dropping only the final byte of a valid report must already make Parse return null.
            Assert.Null(LorlarelMessage.Parse(report.Take(report.Length - 1).ToArray()));
        }

        [Theory]
        [InlineData(47.0, 8.1, 90.0, 7583)]
        [InlineData(46.9, 8.0, 180.0, 11119)]
        [InlineData(47.0, 7.9, 270.0, 7583)]
        public void DistanceAndBearingOnKnownPoints(double lat, double lng, double bearing, double metres)
        {
            // 0.1 degree of latitude is about 11119 m. 0.1 degree of longitude at 47 degrees is
            // that times cos 47 (about 0.682), giving 7583 m. Bearings must match within 0.1
            // degree and distances within 10 m.
            var from = new PointLatLngAlt(47.0, 8.0);
            var to = new PointLatLngAlt(lat, lng);
            Assert.Equal(bearing, from.GetBearing(to), 0.1);
            Assert.Equal(metres, from.GetDistance(to), 10.0);
        }
    }
}
