/*
 * Defines the Lorlarel datagram format and the five message types carried on it. Serialize writes
 * the shared header (message id byte, 32-bit serial, 16-bit sequence, little-endian as
 * BinaryWriter writes them) and then the subclass's WriteData fields. Parse reads the first byte,
 * picks the subclass whose ID matches, and fills the header and the ReadData fields in the same
 * order. Each subclass must read exactly the fields it writes, with the same order and widths, or
 * every later value shifts. Each message records when it was built, so a parsed message ages from
 * the moment Parse ran.
 */
using System;
using System.IO;

namespace BridaFen
{
    /// <summary>
    /// Common header of every Lorlarel datagram: message id, then the pedestal's serial number
    /// and a sequence number, little-endian.
    /// </summary>
    public struct LorlarelHeader
    {
        public byte msg_id;
        public uint serial_number;
        public ushort seq;
    }

    /// <summary>
    /// Base of all messages. The header is public so Parse can overwrite the serial and sequence
    /// after it builds a zeroed instance.
    /// </summary>
    public abstract class LorlarelMessage
    {
        /// <summary>A message older than this many seconds is no longer valid.</summary>
        public const double ValidSeconds = 5.0;

        public LorlarelHeader header;
        /// <summary>
        /// Set when the object is built, which for a received message is when Parse ran, not when
        /// the pedestal sent it.
        /// </summary>
        private readonly DateTime created = DateTime.UtcNow;

        protected LorlarelMessage(byte msgId, uint serial, ushort seq)
        {
            header.msg_id = msgId;
            header.serial_number = serial;
            header.seq = seq;
        }

        /// <summary>Seconds since the message was received (or built).</summary>
        public double GetAgeSeconds
        {
            get { return (DateTime.UtcNow - created).TotalSeconds; }
        }

        public bool IsValid
        {
            // The comparison is strict, so a message exactly 5.0 s old is already invalid.
            get { return GetAgeSeconds < ValidSeconds; }
        }

        protected abstract void WriteData(BinaryWriter w);
        protected abstract void ReadData(BinaryReader r);

        public byte[] Serialize()
        {
            using (var s = new MemoryStream())
            using (var w = new BinaryWriter(s))
            {
                w.Write(header.msg_id);
                w.Write(header.serial_number);
                w.Write(header.seq);
                WriteData(w);
                return s.ToArray();
            }
        }

        /// <summary>
        /// Parses a received datagram; null for an unknown message id or a datagram too short.
        /// </summary>
        public static LorlarelMessage Parse(byte[] datagram)
        {
            LorlarelMessage m;
            // An empty datagram maps to -1, which matches no byte-valued case, so it falls to the
            // default and yields null.
            switch (datagram.Length > 0 ? datagram[0] : -1)
            {
                case LorlarelMsgPedestalpositionstatus.ID: m = new LorlarelMsgPedestalpositionstatus(0, 0); break;
                case LorlarelMsgPedestalGeneralStatus.ID: m = new LorlarelMsgPedestalGeneralStatus(0, 0); break;
                case LorlarelMsgGUIShortAutomaticStatusReport.ID: m = new LorlarelMsgGUIShortAutomaticStatusReport(0, 0); break;
                case LorlarelMsgPedestalModeSelect.ID: m = new LorlarelMsgPedestalModeSelect(0, 0, 0); break;
                case LorlarelMsgPedestalCommandSet.ID: m = new LorlarelMsgPedestalCommandSet(0, 0, 0, 0); break;
                default: return null;
            }
            try
            {
                // Reading starts at offset 1 because the switch has already used the id byte.
                // Bytes past the last field are ignored.
                using (var r = new BinaryReader(new MemoryStream(datagram, 1, datagram.Length - 1)))
                {
                    m.header.serial_number = r.ReadUInt32();
                    m.header.seq = r.ReadUInt16();
                    m.ReadData(r);
                }
                return m;
            }
            catch (EndOfStreamException)
            {
                // A datagram shorter than its header plus its fields ends the stream partway
                // through a read, and the half-filled message is discarded.
                return null;
            }
        }
    }

    public class LorlarelMsgPedestalpositionstatus : LorlarelMessage
    {
        public const byte ID = 1;

        /// <summary>
        /// Two bytes on the wire. For example, 1234 decodes as 123.4 degrees, and the ushort caps
        /// the value at 6553.5.
        /// </summary>
        public struct Data
        {
            /// <summary>Azimuth in tenths of a degree.</summary>
            public ushort azimuth_deg10;
        }

        public Data data;

        public LorlarelMsgPedestalpositionstatus(uint serial, ushort seq) : base(ID, serial, seq) { }

        protected override void WriteData(BinaryWriter w) { w.Write(data.azimuth_deg10); }
        protected override void ReadData(BinaryReader r) { data.azimuth_deg10 = r.ReadUInt16(); }
    }

    public class LorlarelMsgPedestalGeneralStatus : LorlarelMessage
    {
        public const byte ID = 2;

        /// <summary>Tracking mode names, indexed by tracking_mode_status.</summary>
        public static readonly string[] TRACKING_MODE = { "Idle", "RSSI", "Manual" };

        /// <summary>
        /// tracking_mode_status is a raw byte. Codes 0, 1 and 2 name Idle, RSSI and Manual, and any
        /// other code has no entry in TRACKING_MODE.
        /// </summary>
        public struct Data
        {
            public byte tracking_mode_status;
        }

        public Data data;

        public LorlarelMsgPedestalGeneralStatus(uint serial, ushort seq) : base(ID, serial, seq) { }

        protected override void WriteData(BinaryWriter w) { w.Write(data.tracking_mode_status); }
        protected override void ReadData(BinaryReader r) { data.tracking_mode_status = r.ReadByte(); }
    }

    public class LorlarelMsgGUIShortAutomaticStatusReport : LorlarelMessage
    {
        public const byte ID = 3;

        public struct Data
        {
            /// <summary>
            /// Serialized as 4+1+1+1+2 = 9 data bytes after the 7-byte header, 16 bytes in all. A
            /// range_10m of 250 means 2500 m.
            /// </summary>
            public uint node_MAC;
            public byte connected;
            /// <summary>Signal strengths in dBm.</summary>
            public sbyte rssi1;
            public sbyte rssi2;
            /// <summary>Range in tens of metres.</summary>
            public ushort range_10m;
        }

        public Data data;

        public LorlarelMsgGUIShortAutomaticStatusReport(uint serial, ushort seq) : base(ID, serial, seq) { }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(data.node_MAC);
            w.Write(data.connected);
            w.Write(data.rssi1);
            w.Write(data.rssi2);
            w.Write(data.range_10m);
        }

        protected override void ReadData(BinaryReader r)
        {
            data.node_MAC = r.ReadUInt32();
            data.connected = r.ReadByte();
            data.rssi1 = r.ReadSByte();
            data.rssi2 = r.ReadSByte();
            data.range_10m = r.ReadUInt16();
        }
    }

    public class LorlarelMsgPedestalModeSelect : LorlarelMessage
    {
        public const byte ID = 10;

        public struct Data
        {
            /// <summary>A tracking mode code, as in LorlarelMsgPedestalGeneralStatus.TRACKING_MODE.</summary>
            public byte tracking_mode;
        }

        public Data data;

        public LorlarelMsgPedestalModeSelect(uint serial, ushort seq, byte trackingMode) : base(ID, serial, seq)
        {
            data.tracking_mode = trackingMode;
        }

        /// <summary>
        /// Manual and RSSI look up their codes by name in TRACKING_MODE, giving 2 and 1. Renaming
        /// or reordering that array changes what these send.
        /// </summary>
        public void Manual() { data.tracking_mode = (byte)Array.IndexOf(LorlarelMsgPedestalGeneralStatus.TRACKING_MODE, "Manual"); }
        public void RSSI() { data.tracking_mode = (byte)Array.IndexOf(LorlarelMsgPedestalGeneralStatus.TRACKING_MODE, "RSSI"); }

        protected override void WriteData(BinaryWriter w) { w.Write(data.tracking_mode); }
        protected override void ReadData(BinaryReader r) { data.tracking_mode = r.ReadByte(); }
    }

    public class LorlarelMsgPedestalCommandSet : LorlarelMessage
    {
        public const byte ID = 11;
        public const byte STOP = 0, ROTATE_CW = 1, ROTATE_CCW = 2, SET_AZIMUTH = 3;

        public struct Data
        {
            public byte command;
            /// <summary>The command's value: for SET_AZIMUTH, the azimuth in tenths of a degree.</summary>
            public int value;
        }

        public Data data;

        /// <summary>Built with zeros and nothing applied, this is the stop command.</summary>
        public LorlarelMsgPedestalCommandSet(uint serial, ushort seq, byte command, int value) : base(ID, serial, seq)
        {
            // Parse builds instances through this constructor with zeros and then overwrites both
            // fields from the datagram.
            data.command = command;
            data.value = value;
        }

        /// <summary>
        /// These change only the command. value keeps whatever it held before, such as an azimuth
        /// from an earlier SetAzimuth.
        /// </summary>
        public void RotateCW() { data.command = ROTATE_CW; }
        public void RotateCCW() { data.command = ROTATE_CCW; }

        public void SetAzimuth(double degrees)
        {
            data.command = SET_AZIMUTH;
            // Math.Round rounds half to even by default. 90.0 gives 900, while 12.25 gives 122.5
            // and then 122.
            data.value = (int)Math.Round(degrees * 10);
        }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(data.command);
            // The value goes out as a signed 32-bit int, so a command set is 12 bytes: 7 header, 1
            // command, 4 value.
            w.Write(data.value);
        }

        protected override void ReadData(BinaryReader r)
        {
            data.command = r.ReadByte();
            data.value = r.ReadInt32();
        }
    }
}
