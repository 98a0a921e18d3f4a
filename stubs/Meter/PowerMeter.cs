// Stand-in meter: a laser power meter on the far end of the stand-in Bluetooth radio.
// It speaks the wire protocol on its own and uses no app types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace StandIn
{
    /// <summary>
    /// A power meter in range of the stand-in adapter, with a 1024-byte EEPROM image and a
    /// 1024-byte history ring. It answers the app's frames on its own thread and sends readings
    /// when the host asks.
    /// </summary>
    public class PowerMeter : IRadioPeer
    {
        public const string DefaultName = "PRIMES-StandIn";
        public const string DefaultAddress = "00:1A:7D:DA:71:13";

        /// <summary>
        /// EEPROM image offsets (frame offset minus the 3 bytes 0x6A 0x59 flag), big-endian.
        /// </summary>
        public const int ValidOffset = 0;           // u16 0x04B8
        public const int SerialOffset = 12;         // u32
        public const int UserBitsOffset = 34;       // u16 bit 0 backlight, 1 interlock, 2 auto-activate, 3 light
        public const int TimePowerOffOffset = 36;   // u16 minutes
        public const int TimeLightOffOffset = 38;   // u16
        public const int ContrastOffset = 40;       // u16, 30..50
        public const int FirmwareReleaseOffset = 48;
        public const int FirmwareIndexOffset = 49;
        public const int TypeOffset = 50;
        public const int NameOffset = 56;           // 8 ASCII characters
        public const int CapacityMaxOffset = 72;    // u32 mJ
        public const int CapacityOffset = 76;       // u32 mJ

        public const uint DefaultSerialNumber = 1234567;
        public const string DefaultDeviceName = "StandIn1";
        public const int DefaultFirmwareIndex = 2;
        public const int DefaultType = 3;

        /// <summary>
        /// Keys of SendReading, in wire order, with their display units.
        /// </summary>
        public static readonly string[] ReadingKeys =
        {
            "capacity",   // remaining capacity, J
            "absorber",   // absorber temperature, °C
            "housing1",   // housing temperatures, °C
            "housing2",
            "housing3",
            "energy",     // measured energy, J
            "power",      // measured power, W
            "bursttime",  // burst time, ms
            "uncorr",     // uncorrected power, W
            "tempdiff",   // temperature difference, °C, may be negative
            "battery",    // battery, mV
            "state",      // state byte
            "thermal",    // thermalization time, u16 little-endian
            "ontime",     // on time, ms
            "offtime",    // off time, ms
            "pulses"      // number of pulses
        };

        private const ushort CommandFrame = 0x5678;
        private const ushort UnlockFrame = 0xB3B0;
        private const ushort UserParameterFrame = 0xD1AF;
        private const ushort EepromFrame = 0x6A59;
        private const ushort MeasurementFrame = 0x1237;
        private const uint EepromKey = 0xAEE971BE;

        private const int ImageSize = 1024;

        private readonly object m_lock = new object();
        private readonly object m_writeLock = new object();
        private readonly byte[] m_image = new byte[ImageSize];
        private readonly byte[] m_history = new byte[ImageSize];
        private readonly int m_recordSize = 32;
        private int m_nextSlot;
        private bool m_inRange = true;
        private bool m_unlocked;
        private RadioLink m_link;

        public PowerMeter(string name = DefaultName, string address = DefaultAddress)
        {
            Name = name;
            Address = address;

            PutU16(m_image, ValidOffset, 0x04B8);
            PutU32(m_image, SerialOffset, DefaultSerialNumber);
            PutU16(m_image, UserBitsOffset, 0x0001);
            PutU16(m_image, TimePowerOffOffset, 30);
            PutU16(m_image, TimeLightOffOffset, 10);
            PutU16(m_image, ContrastOffset, 40);
            m_image[FirmwareReleaseOffset] = 4;
            m_image[FirmwareIndexOffset] = DefaultFirmwareIndex;
            m_image[TypeOffset] = DefaultType;
            Encoding.ASCII.GetBytes(DefaultDeviceName, 0, 8, m_image, NameOffset);
            PutU32(m_image, CapacityMaxOffset, 4000000);
            PutU32(m_image, CapacityOffset, 3500000);

            for (int i = 0; i < m_history.Length; i++)
            {
                m_history[i] = 0xFF;
            }
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        public bool InRange
        {
            get
            {
                lock (m_lock)
                {
                    return m_inRange;
                }
            }
        }

        /// <summary>
        /// True while the app holds a link to the meter.
        /// </summary>
        public bool IsLinked
        {
            get
            {
                lock (m_lock)
                {
                    return m_link != null && m_link.IsOpen;
                }
            }
        }

        /// <summary>
        /// A copy of the EEPROM image.
        /// </summary>
        public byte[] Image
        {
            get
            {
                lock (m_lock)
                {
                    return (byte[])m_image.Clone();
                }
            }
        }

        /// <summary>
        /// Takes a new link and serves it on its own thread; refused while another one is open.
        /// </summary>
        public bool Accept(RadioLink link)
        {
            lock (m_lock)
            {
                if (!m_inRange || (m_link != null && m_link.IsOpen))
                {
                    return false;
                }
                m_link = link;
                m_unlocked = false;
            }
            Thread thread = new Thread(() => Serve(link));
            thread.IsBackground = true;
            thread.Name = "PowerMeter " + Address;
            thread.Start();
            return true;
        }

        /// <summary>
        /// Goes out of range: the link drops and discovery no longer finds the meter.
        /// </summary>
        public void GoAway()
        {
            lock (m_lock)
            {
                m_inRange = false;
            }
            Radio.RangeChanged(this);
        }

        /// <summary>
        /// Comes back into range: a running discovery finds the meter again.
        /// </summary>
        public void ComeBack()
        {
            lock (m_lock)
            {
                m_inRange = true;
            }
            Radio.RangeChanged(this);
        }

        /// <summary>
        /// Sends a reading as a 0x1237 frame; status is "idle", "running" or "finished", values are
        /// in display units under ReadingKeys (missing keys are 0). A finished reading also goes
        /// into the history ring. Returns false when no link is open.
        /// </summary>
        public bool SendReading(string status, IDictionary<string, double> values)
        {
            int statusWord = StatusWord(status);
            Dictionary<string, double> v = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                foreach (KeyValuePair<string, double> pair in values)
                {
                    if (Array.IndexOf(ReadingKeys, pair.Key.ToLowerInvariant()) < 0)
                    {
                        throw new ArgumentException("unknown reading key '" + pair.Key + "', known: " + string.Join(" ", ReadingKeys));
                    }
                    v[pair.Key] = pair.Value;
                }
            }

            byte[] frame = ReadingFrame(statusWord, v);

            RadioLink link;
            lock (m_lock)
            {
                if ((statusWord & (1 << 2)) != 0)
                {
                    AddRecord(v);
                }
                link = m_link;
            }
            return link != null && Send(link, frame);
        }

        /// <summary>
        /// Same as SendReading(status, values) from text like "status=finished power=2000
        /// bursttime=1500"; status defaults to finished.
        /// </summary>
        public bool SendReading(string arguments)
        {
            string status = "finished";
            Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (arguments ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    throw new ArgumentException("expected KEY=VALUE, got '" + part + "'");
                }
                string key = part.Substring(0, eq);
                string text = part.Substring(eq + 1);
                if (key.Equals("status", StringComparison.OrdinalIgnoreCase))
                {
                    status = text;
                }
                else
                {
                    values[key] = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }
            return SendReading(status, values);
        }

        /// <summary>
        /// Reads the app's frames from the link until it drops.
        /// </summary>
        private void Serve(RadioLink link)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[256];
            while (true)
            {
                int count = link.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    break;
                }
                for (int i = 0; i < count; i++)
                {
                    pending.Add(buffer[i]);
                }
                HandleInput(link, pending);
            }
            lock (m_lock)
            {
                if (m_link == link)
                {
                    m_link = null;
                    m_unlocked = false;
                }
            }
        }

        /// <summary>
        /// Cuts whole frames off the pending bytes; an unknown type word drops one byte to resync.
        /// </summary>
        private void HandleInput(RadioLink link, List<byte> pending)
        {
            while (pending.Count >= 2)
            {
                ushort type = (ushort)((pending[0] << 8) | pending[1]);
                int size = type == CommandFrame ? 3 : type == UnlockFrame ? 6 : type == UserParameterFrame ? 10 : 0;
                if (size == 0)
                {
                    pending.RemoveAt(0);
                    continue;
                }
                if (pending.Count < size)
                {
                    return;
                }
                byte[] frame = pending.GetRange(0, size).ToArray();
                pending.RemoveRange(0, size);
                HandleFrame(link, type, frame);
            }
        }

        private void HandleFrame(RadioLink link, ushort type, byte[] frame)
        {
            byte[] eeprom = null;
            byte[] history = null;
            lock (m_lock)
            {
                if (type == UnlockFrame)
                {
                    m_unlocked = GetU32(frame, 2) == EepromKey;
                    return;
                }
                if (type == UserParameterFrame)
                {
                    // Bitfield, power-off time, light-off time, contrast go to 34..41 as sent.
                    if (m_unlocked)
                    {
                        Array.Copy(frame, 2, m_image, UserBitsOffset, 8);
                    }
                }
                else if (type == CommandFrame)
                {
                    if ((frame[2] & (1 << 5)) != 0)
                    {
                        eeprom = Prefixed(1, m_image);
                    }
                    if ((frame[2] & (1 << 4)) != 0)
                    {
                        history = Prefixed(0, m_history);
                    }
                }
                // The key opens only the frame right after it.
                m_unlocked = false;
            }
            if (eeprom != null)
            {
                Send(link, eeprom);
            }
            if (history != null)
            {
                Send(link, history);
            }
        }

        private bool Send(RadioLink link, byte[] frame)
        {
            lock (m_writeLock)
            {
                return link.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// 0x6A 0x59, the flag byte (1 EEPROM, 0 history), then the 1024 bytes.
        /// </summary>
        private static byte[] Prefixed(byte flag, byte[] body)
        {
            byte[] frame = new byte[3 + body.Length];
            PutU16(frame, 0, EepromFrame);
            frame[2] = flag;
            Array.Copy(body, 0, frame, 3, body.Length);
            return frame;
        }

        /// <summary>
        /// 0x12 0x37, length (payload with type bytes + 2), status u16 little-endian, then the
        /// fields in ReadingKeys order: u32 big-endian, x1000 except battery and pulses; tempdiff
        /// i32; state one byte; thermal u16 little-endian.
        /// </summary>
        private static byte[] ReadingFrame(int statusWord, Dictionary<string, double> v)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)(statusWord & 0xFF));
            payload.Add((byte)((statusWord >> 8) & 0xFF));
            foreach (string key in ReadingKeys)
            {
                double value = Value(v, key);
                byte[] field;
                if (key == "state")
                {
                    field = new byte[] { (byte)Clamp(Math.Round(value), 0, 255) };
                }
                else if (key == "thermal")
                {
                    int thermal = (int)Clamp(Math.Round(value), 0, 65535);
                    field = new byte[] { (byte)(thermal & 0xFF), (byte)(thermal >> 8) };
                }
                else if (key == "tempdiff")
                {
                    field = new byte[4];
                    PutU32(field, 0, unchecked((uint)(int)Clamp(Math.Round(value * 1000.0), int.MinValue, int.MaxValue)));
                }
                else if (key == "battery" || key == "pulses")
                {
                    field = new byte[4];
                    PutU32(field, 0, (uint)Clamp(Math.Round(value), 0, uint.MaxValue));
                }
                else
                {
                    field = new byte[4];
                    PutU32(field, 0, Milli(value));
                }
                payload.AddRange(field);
            }

            byte[] frame = new byte[4 + payload.Count];
            PutU16(frame, 0, MeasurementFrame);
            PutU16(frame, 2, (ushort)(2 + payload.Count + 2));
            payload.CopyTo(frame, 4);
            return frame;
        }

        /// <summary>
        /// Writes a finished reading at the next slot and blanks the slot after it (the oldest).
        /// Record, u32 big-endian each: power mW, corrected burst time µs, burst time (on + off)
        /// µs, energy mJ, on time µs, off time µs, pulses, 0. The app reads
        /// power / 1000 as the row's power, power × corrected burst time as its energy, pulses,
        /// and on + off + off / (pulses - 1) (more than one pulse) or the corrected burst time
        /// as its corrected burst time.
        /// </summary>
        private void AddRecord(Dictionary<string, double> v)
        {
            double onTime = Value(v, "ontime");
            double offTime = Value(v, "offtime");
            double pulses = Math.Round(Value(v, "pulses"));
            double corrBurstTime = pulses > 1 ? onTime + offTime + offTime / (pulses - 1) : Value(v, "bursttime");

            byte[] record = new byte[m_recordSize];
            PutU32(record, 0, Milli(Value(v, "power")));
            PutU32(record, 4, Milli(corrBurstTime));
            PutU32(record, 8, Milli(onTime + offTime));
            PutU32(record, 12, Milli(Value(v, "energy")));
            PutU32(record, 16, Milli(onTime));
            PutU32(record, 20, Milli(offTime));
            PutU32(record, 24, (uint)Clamp(pulses, 0, 0xFFFFFFFE));

            int slots = m_history.Length / m_recordSize;
            Array.Copy(record, 0, m_history, m_nextSlot * m_recordSize, m_recordSize);
            m_nextSlot = (m_nextSlot + 1) % slots;
            for (int i = 0; i < m_recordSize; i++)
            {
                m_history[m_nextSlot * m_recordSize + i] = 0xFF;
            }
        }

        private static int StatusWord(string status)
        {
            switch ((status ?? "").ToLowerInvariant())
            {
                case "idle":
                    return 1 << 4;
                case "running":
                    return 1 << 1;
                case "finished":
                    return 1 << 2;
                default:
                    throw new ArgumentException("status must be idle, running or finished, got '" + status + "'");
            }
        }

        private static double Value(Dictionary<string, double> v, string key)
        {
            double value;
            return v.TryGetValue(key, out value) ? value : 0;
        }

        /// <summary>
        /// Value x1000 as u32, kept below 0xFFFFFFFF so no field reads as empty.
        /// </summary>
        private static uint Milli(double value)
        {
            return (uint)Clamp(Math.Round(value * 1000.0), 0, 0xFFFFFFFE);
        }

        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value))
            {
                return min;
            }
            return Math.Max(min, Math.Min(max, value));
        }

        private static void PutU16(byte[] data, int offset, int value)
        {
            data[offset] = (byte)((value >> 8) & 0xFF);
            data[offset + 1] = (byte)(value & 0xFF);
        }

        private static void PutU32(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        private static uint GetU32(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
