/*
 * Checks the rules the measurement jobs rest on by driving the real types with hand-built hex
 * frames: header sizing, the threaded read loop, device filtering, send de-duplication,
 * live-reading and history parsing, display settings and the set point list. Reading, History and
 * Frame build a frame's bytes and feed them through PMMFrame the same way the read loop does, and
 * Parse hands the result to PMMMeasurement. FeedConnection replaces the transport with a chunk
 * queue and a write log, so the read loop and Send run without hardware. Fragments made by
 * FragmentWithRows are kept in a list and torn down in Dispose, which xUnit calls after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalraTro;
using QuaveNo;
using Xunit;

namespace CalraTro.Tests
{
    /// <summary>Rules the jobs rest on: framing, sending, measurement parsing, settings and the set point list.</summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// Every fragment made by FragmentWithRows, so Dispose can call OnDestroy on each even when
        /// an assertion fails midway.
        /// </summary>
        private readonly List<RetainedFragment> m_fragments = new List<RetainedFragment>();

        public void Dispose()
        {
            m_fragments.ForEach(f => f.OnDestroy());
            // Runs after each test's fragments are destroyed, so the next test starts from a reset
            // StandIn.Host.
            StandIn.Host.Reset();
        }

        /// <summary>A 0x1237 reading, field 65: status (LE), capacity 1500, absorber 26.5, housings 25.25/24.75/24,
        /// energy, power, burst, uncorrected power 2300, difference -1.5, battery, state 7, thermalization 0x1234 (LE), on, off, pulses.</summary>
        private static string Reading(string status = "0000", uint energy = 120000, uint power = 2400000, uint burst = 50000,
            uint battery = 3670, uint on = 30000, uint off = 20000, uint pulses = 1)
        {
            // The length field 0x41 = 65 counts the 4 header bytes plus 61 payload bytes; the
            // fixed hex fields are thousandths, e.g. capacity 0x0016E360 = 1500000 parses to 1500.
            return "12370041" + status + "0016E360" + "00006784" + "000062A2" + "000060AE" + "00005DC0"
                + $"{energy:X8}{power:X8}{burst:X8}" + "00231860" + "FFFFFA24" + $"{battery:X8}" + "07" + "3412"
                + $"{on:X8}{off:X8}{pulses:X8}";
        }

        /// <summary>Feeds the header bytes, then copies the rest into Data from index 2.</summary>
        private static PMMFrame Frame(string hex)
        {
            // Hex strings must have an even number of digits or this throws.
            byte[] bytes = Convert.FromHexString(hex);
            PMMFrame frame = new PMMFrame();
            int i = 0;
            // Leaves i just past the header, which is 4 bytes for a reading and 2 for a history
            // frame.
            while (frame.AddHeaderByte(bytes[i++]) != PMMFrame.HeaderStatus.Complete) { }
            // Data[0] and Data[1] already hold the two type bytes, so the payload goes from index
            // 2; a reading's 61 bytes fill Data[2..62] of its 63-byte array.
            Array.Copy(bytes, i, frame.Data, 2, bytes.Length - i);
            frame.SetDataComplete();
            return frame;
        }

        private static PMMMeasurement Parse(string hex, bool extended = false)
        {
            PMMMeasurement measurement = new PMMMeasurement();
            // extended selects the 32-byte history record layout instead of the 16-byte one.
            measurement.handleFrame(Frame(hex), extended);
            return measurement;
        }

        /// <summary>A history frame (flag byte 0) whose ring is all 0xFF except the given slots.</summary>
        private static string History(int recordSize, params (int slot, string record)[] records)
        {
            // The 1024-byte ring holds 64 slots of 16 bytes or 32 of 32, each blank (all 0xFF)
            // unless listed.
            string[] slots = Enumerable.Repeat(new string('F', recordSize * 2), 1024 / recordSize).ToArray();
            foreach (var r in records) slots[r.slot] = r.record;
            // 6A59 is the type, and flag byte 00 marks history; 1 + 1024 bytes after the type give
            // the 1027-byte Data.
            return "6A5900" + string.Concat(slots);
        }

        private static void AssertRows(double[][] rows, double[] values)
        {
            // Each record becomes 8 values laid out flat, so row i / 8, column i % 8 is checked to
            // six decimals.
            Assert.Equal(rows.Length * 8, values.Length);
            for (int i = 0; i < values.Length; i++) Assert.Equal(rows[i / 8][i % 8], values[i], 6);
        }

        private class Device : PrimesDevice
        {
            private readonly string m_name;
            public Device(string name) { m_name = name; }
            public override string Name { get { return m_name; } }
            /// <summary>
            /// Every Device shares this address, so AddDevice can only tell them apart by name.
            /// </summary>
            public override string Address { get { return "00:11:22:33:44:55"; } }
        }

        /// <summary>Hands queued chunks to the parse loop and records what Write takes off the queue.</summary>
        private class FeedConnection : BaseConnection
        {
            public readonly ConcurrentQueue<byte[]> Chunks = new ConcurrentQueue<byte[]>();
            public readonly List<string> Writes = new List<string>();
            /// <summary>
            /// Starts set; a test that resets it holds StartConnection, and so the read loop, until
            /// it sets it again.
            /// </summary>
            public readonly ManualResetEventSlim Go = new ManualResetEventSlim(true);

            protected override bool StartConnection() { Go.Wait(); return true; }

            protected override int Read()
            {
                // An empty queue reads as zero bytes rather than blocking, so the loop keeps
                // polling.
                if (!Chunks.TryDequeue(out byte[] chunk)) return 0;
                // Each chunk must fit in m_receivedData, as it is copied from index 0.
                chunk.CopyTo(m_receivedData, 0);
                return chunk.Length;
            }

            protected override void Write()
            {
                // Drains the whole send queue under the same lock Written uses, so the test thread
                // never sees a half-copied log.
                lock (Writes) while (m_sendData.Count > 0) Writes.Add(Convert.ToHexString(m_sendData.Dequeue()));
            }

            public string[] Written() { lock (Writes) return Writes.ToArray(); }
        }

        /// <summary>
        /// Polls up to five seconds for work done on the connection's thread and fails the test if
        /// the condition never holds.
        /// </summary>
        private static void Until(Func<bool> condition) { Assert.True(SpinWait.SpinUntil(condition, 5000)); }

        /// <summary>Adds a row whose energy is its id.</summary>
        private static void Row(RetainedFragment fragment, int id)
        {
            // Only energy is set, so Ids reads each row's id back through SetPointModel.Energy.
            PMMMeasurement measurement = new PMMMeasurement { Values = new double[DataTypeMapping.NumberOfParameter] };
            measurement.Values[DataTypeMapping.MeasuredEnergyIndex] = id;
            fragment.AddSetPoint(measurement);
        }

        private RetainedFragment FragmentWithRows(int count)
        {
            RetainedFragment fragment = new RetainedFragment();
            m_fragments.Add(fragment);
            // OnCreate runs before any row is added; the fragment is registered first so Dispose
            // still destroys it if this throws.
            fragment.OnCreate(null);
            for (int i = 0; i < count; i++) Row(fragment, i);
            return fragment;
        }

        private static double[] Ids(RetainedFragment fragment) { return fragment.GetSetPoints().Select(r => r.Energy).ToArray(); }

        [Theory]
        [InlineData("1234", 51, false)]
        [InlineData("12370004", 2, false)]
        [InlineData("12370003", 0, true)]
        [InlineData("6A59", 1027, false)]
        [InlineData("1F2F", 3, false)]
        [InlineData("ABCD", 0, true)]
        public void Header_SizesThePayloadByType(string hex, int dataLength, bool dataComplete)
        {
            byte[] header = Convert.FromHexString(hex);
            PMMFrame frame = new PMMFrame();
            // Every byte but the last answers Receiving and leaves the frame uninitialized.
            for (int i = 0; i < header.Length - 1; i++)
            {
                Assert.Equal(PMMFrame.HeaderStatus.Receiving, frame.AddHeaderByte(header[i]));
                Assert.False(frame.IsInitialized());
            }
            Assert.Equal(PMMFrame.HeaderStatus.Complete, frame.AddHeaderByte(header[^1]));
            Assert.True(frame.IsInitialized());
            // Data holds the 2 type bytes plus payload: a length field of 4 gives 2, 0x6A59 takes
            // 1 flag byte and 1024 ring bytes for 1027, and 0x1F2F one byte for 3.
            Assert.Equal(dataLength, frame.DataLength);
            Assert.Equal(dataLength, frame.Data.Length);
            // A length field of 3 is below the header's own size, so the frame has no data and is
            // complete at once, as is the unknown 0xABCD.
            Assert.Equal(dataComplete, frame.IsDataComplete());
            if (dataLength > 0)
            {
                // The type bytes count as already received, so payload copying continues at index
                // 2.
                Assert.Equal(header.Take(2), frame.Data.Take(2));
                Assert.Equal(2, frame.NumberOfReceivedBytes);
            }
        }

        [Fact]
        public void Header_UnknownTypeRejectsAFurtherByte()
        {
            PMMFrame frame = new PMMFrame();
            frame.AddHeaderByte(0xAB);
            frame.AddHeaderByte(0xCD);
            // After an unknown type has completed its header, any further byte is reported as a
            // format error.
            Assert.Equal(PMMFrame.HeaderStatus.FormatError, frame.AddHeaderByte(0x00));
        }

        [Fact]
        public void Run_JoinsFramesSplitAcrossReadsAndSplitsFramesSharingARead()
        {
            byte[] reading = Convert.FromHexString(Reading());
            FeedConnection connection = new FeedConnection();
            List<PMMFrame> frames = new List<PMMFrame>();
            // The callback runs on the connection's read thread, hence the lock around the shared
            // list.
            connection.SetUpdateFunction(f => { lock (frames) frames.Add(f); });
            connection.Chunks.Enqueue(reading.Take(3).ToArray());
            connection.Chunks.Enqueue(reading.Skip(3).Take(20).ToArray());
            // The first chunk splits the length field, and the last carries the reading's tail
            // plus a whole 3-byte 0x1F2F frame, so the loop must both join and split.
            connection.Chunks.Enqueue(reading.Skip(23).Concat(Convert.FromHexString("1F2F05")).ToArray());
            connection.Connect(new Device("PRIMES PMM"));
            try
            {
                Until(() => { lock (frames) return frames.Count == 2; });
                // The frame's Data drops the two length bytes: type bytes, then payload.
                Assert.Equal(reading.Take(2).Concat(reading.Skip(4)), frames[0].Data);
                Assert.Equal(Convert.FromHexString("1F2F05"), frames[1].Data);
            }
            finally
            {
                // Closing in finally stops the read thread even when an assertion above fails.
                connection.CloseConnection(true);
            }
        }

        [Fact]
        public void AddDevice_KeepsOnlyPrimesNamesOnce()
        {
            BaseConnection connection = new BaseConnection();
            Device first = new Device("Primes-PMM 1"), upper = new Device("PRIMES 2");
            foreach (Device device in new[] { first, new Device("Laser 3"), new Device(null), new Device(""), upper, new Device("Primes-PMM 1") })
            {
                connection.AddDevice(device);
            }
            // Both Primes and PRIMES spellings are kept, the other names, null and empty are
            // dropped, and the repeated Primes-PMM 1 is dropped by name.
            Assert.Equal(new PrimesDevice[] { first, upper }, connection.Devices);
        }

        [Fact]
        public void Send_IgnoresARepeatedRequestOnlyWhileTheQueueHoldsData()
        {
            FeedConnection connection = new FeedConnection();
            // Holding StartConnection lets every Send below queue up before Write can drain
            // anything.
            connection.Go.Reset();
            connection.Connect(new Device("PRIMES PMM"));
            try
            {
                connection.Send(new byte[] { 0xA1 }, 1);
                connection.Send(new List<byte[]> { new byte[] { 0xB1 }, new byte[] { 0xB2 } }, 1);
                connection.Send(new byte[] { 0xB3 }, 1);
                connection.Send(new List<byte[]> { new byte[] { 0xC1 }, new byte[] { 0xC2 } }, 2);
                connection.Send(new byte[] { 0xD1 });
                connection.Send(new byte[] { 0xD2 });
                connection.Go.Set();
                // Run's start command (0x5678, log mode) comes after the queued data.
                Until(() => connection.Written().Length == 6);
                // B1/B2 and B3 repeat request 1 while A1 is still queued and are dropped; request
                // 2 and the sends without a request id are all kept, in order.
                Assert.Equal(new[] { "A1", "C1", "C2", "D1", "D2", "567820" }, connection.Written());

                // Once Write has emptied the queue, the same request goes through again, by either overload.
                connection.Send(new byte[] { 0xE1 }, 1);
                Until(() => connection.Written().Length == 7);
                connection.Send(new List<byte[]> { new byte[] { 0xE2 } }, 1);
                Until(() => connection.Written().Length == 8);
                connection.Send(new byte[] { 0xE3 }, 1);
                Until(() => connection.Written().Length == 9);
                Assert.Equal(new[] { "E1", "E2", "E3" }, connection.Written().Skip(6));
            }
            finally
            {
                connection.CloseConnection(true);
            }
        }

        [Theory]
        [InlineData(3199, 0)]
        [InlineData(3250, 5)]
        [InlineData(3345, 25)]
        [InlineData(3430, 60)]
        [InlineData(3530, 86)]
        [InlineData(3630, 96)]
        [InlineData(3670, 100)]
        public void Measurement_TurnsBatteryMillivoltsIntoPercent(uint millivolts, double percent)
        {
            // Reading's default of 3670 mV is why other tests see a battery value of 100.
            Assert.Equal(percent, Parse(Reading(battery: millivolts)).Values[DataTypeMapping.BatteryIndex], 6);
        }

        [Fact]
        public void Measurement_ScalesThousandthsAndDerivesBurstTimeAndPowers()
        {
            PMMMeasurement m = Parse(Reading(status: "0400"));
            // The status bytes are little-endian, so 04 00 reads as 4.
            Assert.Equal(4, m.Status);
            Assert.Equal(new double[] { 1500, 26.5, 25.25, 24.75, 24, 120, 2400, 50, 2300, -1.5, 100, 7, 0x1234, 30, 20, 1 },
                m.Values.Take(16));
            Assert.Equal(50, m.Values[DataTypeMapping.BurstTimeIndex], 6);
            // Average power is energy over burst time in seconds: 120 / 0.05 = 2400.
            Assert.Equal(120 / 0.05, m.Values[DataTypeMapping.AveragePowerIndex], 6);
            // With a single pulse no corrected average power is derived.
            Assert.Equal(0, m.Values[DataTypeMapping.CorrAveragePowerIndex]);
            // Peak power uses the 30 ms on time: 120 / 0.03 = 4000.
            Assert.Equal(120 / 0.03, m.Values[DataTypeMapping.PeakPowerIndex], 6);
        }

        [Fact]
        public void Measurement_SeveralPulsesAddOneAverageGap()
        {
            PMMMeasurement m = Parse(Reading(pulses: 3));
            // With three pulses the 20 ms off time adds 10 ms, giving a 60 ms corrected burst and
            // 120 / 0.06 = 2000.
            Assert.Equal(50 + 20 / 2, m.Values[DataTypeMapping.CorrBurstTimeIndex], 6);
            Assert.Equal(120 / 0.06, m.Values[DataTypeMapping.CorrAveragePowerIndex], 6);
        }

        [Fact]
        public void Measurement_OnTimeOfOneGivesNoPeakPower()
        {
            Assert.Equal(0, Parse(Reading(on: 1000)).Values[DataTypeMapping.PeakPowerIndex]);
        }

        [Fact]
        public void Measurement_CutShortLeavesLaterFieldsZero()
        {
            // The length 0x20 leaves 28 payload bytes: energy ends whole, but power gets only 2 of
            // its 4 bytes.
            PMMMeasurement m = Parse("12370020" + "0000" + "0016E360000067840000" + "62A2000060AE00005DC0" + "0001D4C0" + "0024");
            Assert.Equal(120, m.Values[DataTypeMapping.MeasuredEnergyIndex], 6);
            // The cut-off power and the nine fields after it keep their zero start values.
            Assert.All(m.Values.Skip(DataTypeMapping.MeasuredPowerIndex).Take(10), v => Assert.Equal(0, v));
        }

        [Fact]
        public void History_StartsAfterTheLastBlankRecordAndWraps()
        {
            string hex = History(16, (0, "001E848000004E2000004E2000004E20"), (62, "003D09000000C3500000C3500000C350"),
                (63, "002DC6C000009C4000009C4000009C40"));
            // Slots 1–61 are blank; the rows come out as slot 0, then wrap to 63 and 62, stopping
            // at blank slot 61.
            PMMMeasurement m = Parse(hex);
            Assert.True(m.IsHistory);
            AssertRows(new[]
            {
                new double[] { 2000, 0, 40, 20, 0, 0, 0, 0 },
                new double[] { 3000, 0, 120, 40, 0, 0, 0, 0 },
                new double[] { 4000, 0, 200, 50, 0, 0, 0, 0 },
            }, m.Values);
            // Flag byte 1 makes it an EEPROM frame, not history.
            PMMMeasurement eeprom = Parse("6A5901" + hex.Substring(6));
            Assert.False(eeprom.IsHistory);
            // A flag byte of 1 yields no values at all.
            Assert.Null(eeprom.Values);
        }

        [Fact]
        public void History_ExtendedRecordsCorrectByPulses()
        {
            PMMMeasurement m = Parse(History(32,
                (0, "003D09000000C3500000C350000000000000753000004E200000000300000000"),
                (1, "001E848000004E2000004E2000000000000003E800004A380000000100000000")), true);
            AssertRows(new[]
            {
                new double[] { 2000, 0, 40, 20, 0, 40 / 0.02, 1, 20 },
                new double[] { 4000, 200 / 0.03, 200, 60, 200 / 0.06, 200 / 0.05, 3, 50 },
            }, m.Values);
        }

        [Fact]
        public void History_FullRingReadsEveryRecordOnce()
        {
            // Record i holds energy i × 1000 thousandths, so it parses to i, and no slot is blank.
            string ring = string.Concat(Enumerable.Range(1, 64).Select(i => $"{i * 1000:X8}000003E80000000000000000"));
            double[] values = Parse("6A5900" + ring).Values;
            Assert.Equal(512, values.Length);
            // With no blank record the ring is read once from slot 63 down to slot 0: 64 rows × 8
            // values = 512.
            for (int row = 0; row < 64; row++) Assert.Equal(64 - row, values[row * 8], 6);
        }

        [Fact]
        public void UserParameter_KeepsContrastWithin30To50()
        {
            UserParameter parameter = new UserParameter();
            parameter.SetLCDContrast(30);
            parameter.SetLCDContrast(29);
            // 29 is refused and the earlier 30 stays.
            Assert.Equal(30, parameter.GetLCDContrast());
            parameter.SetLCDContrast(50);
            parameter.SetLCDContrast(51);
            Assert.Equal(50, parameter.GetLCDContrast());
        }

        [Fact]
        public void FinishedMeasurement_OverwritesTheSelectedRowAndMovesTheSelection()
        {
            RetainedFragment fragment = FragmentWithRows(3);
            List<SetPointModel> rows = fragment.GetSetPoints().ToList();
            fragment.SetSelectedSetPoint(rows[1]);

            fragment.MyUpdateFunction(Frame(Reading(status: "0400", energy: 7000, burst: 0)));
            // The finished frame rewrites the selected row in place: energy 7000 becomes 7 in
            // rows[1], not a new row.
            Assert.Equal(new double[] { 0, 7, 2 }, Ids(fragment));
            Assert.Equal(2400, rows[1].Power);
            // Enabled here with burst 0 and power 2400, but not for the later frame with power 0.
            Assert.Equal(1, rows[1].IsEnabled);
            Assert.False(rows[1].IsSelected);
            // The selection moves to the following row.
            Assert.Same(rows[2], fragment.GetSelectedSetPoint());
            Assert.True(rows[2].IsSelected);

            // A repeated finished frame is ignored until a frame without the flag arrives.
            fragment.MyUpdateFunction(Frame(Reading(status: "0400", energy: 8000)));
            Assert.Equal(new double[] { 0, 7, 2 }, Ids(fragment));
            fragment.MyUpdateFunction(Frame(Reading(status: "0200")));
            // Finished again after the 0200 frame, so it fills rows[2], the last row, and the
            // selection is cleared.
            fragment.MyUpdateFunction(Frame(Reading(status: "0400", energy: 8000, power: 0, burst: 0)));
            Assert.Equal(new double[] { 0, 7, 8 }, Ids(fragment));
            Assert.Equal(0, rows[2].IsEnabled);
            Assert.Null(fragment.GetSelectedSetPoint());
            Assert.False(rows[2].IsSelected);

            // With nothing selected the next finished measurement becomes a new row.
            fragment.MyUpdateFunction(Frame(Reading(status: "0000")));
            fragment.MyUpdateFunction(Frame(Reading(status: "0400", energy: 9000)));
            // With nothing selected the finished reading is appended as a new row.
            Assert.Equal(new double[] { 0, 7, 8, 9 }, Ids(fragment));
        }

        [Theory]
        [InlineData(1, new double[] { 0, 1, 9, 2, 3 })]
        [InlineData(2, new double[] { 0, 1, 2, 9, 3 })]
        [InlineData(3, new double[] { 0, 1, 2, 3, 9 })]
        [InlineData(-1, new double[] { 0, 1, 2, 3, 9 })]
        public void AddSetPoint_InsertsAfterTheSelection(int selected, double[] ids)
        {
            RetainedFragment fragment = FragmentWithRows(4);
            // Selecting index k inserts the new row at k + 1; selecting the last row or nothing
            // appends it.
            if (selected >= 0) fragment.SetSelectedSetPoint(fragment.GetSetPoints()[selected]);
            Row(fragment, 9);
            Assert.Equal(ids, Ids(fragment));
        }

        [Theory]
        [InlineData(1, new double[] { 0, 2 }, 2.0)]
        [InlineData(2, new double[] { 0, 1 }, null)]
        [InlineData(-1, new double[] { 0, 1 }, null)]
        public void RemoveSetPoint_RemovesTheSelectionOrElseTheLastRow(int selected, double[] ids, double? nextSelected)
        {
            RetainedFragment fragment = FragmentWithRows(3);
            if (selected >= 0) fragment.SetSelectedSetPoint(fragment.GetSetPoints()[selected]);
            // Removing selected index 1 moves the selection to the row after it (energy 2);
            // removing the last row, or with nothing selected, leaves nothing selected.
            fragment.RemoveSetPoint();
            Assert.Equal(ids, Ids(fragment));
            Assert.Equal(nextSelected, fragment.GetSelectedSetPoint()?.Energy);
            Assert.Equal(nextSelected != null, fragment.GetSelectedSetPoint()?.IsSelected ?? false);
        }
    }
}
