/*
 * Holds the protocol constants shared by the framing and measurement code, plus small byte
 * helpers. DataTypeMapping supplies the frame ids that PMMFrame compares against the first two
 * received bytes. It also holds the Variables table, which PMMMeasurement walks in order to decode
 * a live measurement, and the index layout of the measurement Values array. ConverterTools
 * reverses byte order so big-endian wire values can be read with BitConverter on a little-endian
 * host, and it reads or sets single bits.
 */
using System;

namespace QuaveNo
{
    public class DataTypeMapping
    {
        public static int Send_None = 0;
        public static int Send_EEPROM = 1;
        public static int Send_History = 1;


        public static int StatusMessageLevel_Normal = 0;
        public static int StatusMessageLevel_Note = 1;
        public static int StatusMessageLevel_Warning = 2;

        /// <summary>
        /// Values stored in PrimesDevice.ConnectionStatus. BaseConnection sets Connecting in
        /// Connect and ConnectionError on an unrequested close.
        /// </summary>
        public static int ConnectionStatus_NotConnected = 0;
        public static int ConnectionStatus_Connecting = 1;
        public static int ConnectionStatus_Connected = 2;
        public static int ConnectionStatus_ConnectionError = 3;


        public static int StatusMessage_EnergyLargerMaxCapacity = 0;
        public static int StatusMessage_CapacityLevel = 1;
        public static int StatusMessage_AbsorberTemperature = 2;
        public static int StatusMessage_MinimumMeasuredEnergyMessage = 3;

        /// <summary>
        /// Number of StatusMessage_ ids above, which run from 0 to 3.
        /// </summary>
        public static int StatusMessage_Count = 4;


        public static double RoomTemperature = 25.0;
        public static double MinimumEnergy = 25.0;
        public static double MaximumTemperature = 70.0;
        public static int MaximumPower = 8000;
        public static int MaximumBurstTime = 2000;

        public static int EEpromIsValid = 0x4B8;

        public static uint EEpromKey = 0xAEE971BE;

        /// <summary>
        /// Frame ids, which occupy the first two bytes of a frame in big-endian order.
        /// </summary>
        public static ushort MeasurementFrame = 0x1234;
        public static ushort MeasurementFrame121 = 0x1237;
        public static ushort EEpromDataFrame = 0x6A59;
        public static ushort UnlockEEpromFrame = 0xB3B0;
        public static ushort WriteEEpromFrame = 0x3217;
        public static ushort SaveEEpromFrame = 0xA1C9;
        public static ushort CommandFrame = 0x5678;
        public static ushort ErrorFrame = 0x1F2F;
        public static ushort UserParameterFrame = 0xD1AF;
        public static ushort WriteDeviceNameFrame = 0x5A69;
        public static ushort HousingTemperatureFrame = 0x30E1;

        /// <summary>
        /// Length of a MeasurementFrame including its 2-byte id: 3 + 16 * 3 = 51 bytes, which
        /// PMMFrame uses as DataLength.
        /// </summary>
        public static int FrameType1Size = 3 + 16 * 3;

        /// <summary>
        /// Type codes used in Variables to tell PMMMeasurement how many bytes each field takes: 4
        /// for UInt and Int, 2 for UShort and 1 for Byte.
        /// </summary>
        public static int DoubleType = 0;
        public static int FloatType = 1;
        public static int IntegerType = 2;
        public static int UShortType = 3;
        public static int UIntType = 4;
        public static int IntType = 5;
        public static int ByteType = 6;
        public static int BitType = 7;

        public String Name;
        public String Unit;
        public int Type;

        public DataTypeMapping(String name, String unit, int type)
        {
            Name = name;
            Type = type;
            Unit = unit;
        }

        /// <summary>
        /// Order matters. PMMMeasurement decodes live frames field by field in this order, so entry
        /// i fills Values[i] and must line up with the first 16 index constants below.
        /// </summary>
        public static DataTypeMapping[] Variables = 
        {
            new DataTypeMapping("Remaining capacity", "J", DataTypeMapping.UIntType),
            new DataTypeMapping( "Absorber temperature", "°C", DataTypeMapping.UIntType),
            new DataTypeMapping("Housing 1 temperature", "°C", DataTypeMapping.UIntType),
            new DataTypeMapping("Housing 2 temperature", "°C", DataTypeMapping.UIntType),
            new DataTypeMapping("Housing 3 temperature", "°C", DataTypeMapping.UIntType),
            new DataTypeMapping("Measured Energy", "J", DataTypeMapping.UIntType),
            new DataTypeMapping("Measured Power", "W", DataTypeMapping.UIntType),
            new DataTypeMapping("Burst time", "ms", DataTypeMapping.UIntType),
            new DataTypeMapping("Measured Power uncorr", "", DataTypeMapping.UIntType),
            new DataTypeMapping("Temperature difference", "", DataTypeMapping.IntType),
            new DataTypeMapping("Battery", "%", DataTypeMapping.UIntType),
            new DataTypeMapping("State", "", DataTypeMapping.ByteType),
            new DataTypeMapping("Thermalizationtime", "", DataTypeMapping.UShortType),
            new DataTypeMapping("onTime", "", DataTypeMapping.UIntType),
            new DataTypeMapping("offTime", "", DataTypeMapping.UIntType),
            new DataTypeMapping("numberOfPulses", "", DataTypeMapping.UIntType)
         };

        /// <summary>
        /// Indexes into PMMMeasurement.Values for live measurements. Entries 0 to 15 come straight
        /// from the frame and 16 to 19 are computed afterwards, so NumberOfParameter is 20.
        /// </summary>
        public static int RemainingCapacityIndex =0;
        public static int AbsorberTemperatureIndex = 1;
        public static int Housing1TemperatureIndex = 2;
        public static int Housing2TemperatureIndex = 3;
        public static int Housing3TemperatureIndex = 4;
        public static int MeasuredEnergyIndex = 5;
        public static int MeasuredPowerIndex = 6;
        public static int CorrBurstTimeIndex = 7;
        public static int MeasuredPowerUncorrIndex = 8;
        public static int TemperatureDifferenceIndex = 9;
        public static int BatteryIndex = 10;
        public static int StateIndex = 11;
        public static int ThermalizationtimeIndex = 12;
        public static int OnTimeIndex = 13;
        public static int OffTimeIndex = 14;
        public static int NumberOfPulsesIndex = 15;
        public static int BurstTimeIndex = 16;
        public static int AveragePowerIndex = 17;
        public static int CorrAveragePowerIndex = 18;
        public static int PeakPowerIndex = 19;
        public static int NumberOfParameter = PeakPowerIndex +1;

        public static int ReadyForMeasurement = 0;
        public static int MeasurementRunning = 1;
        public static int MeasurementFinished = 2;
        public static int AbsorberTooHot = 3;
        public static int PMMIisIdle = 4;
        public static int IrradiationFailure = 5;
        public static int StartAcknowledge = 6;
        public static int ShutterAcknowledge = 7;
        public static int ShutterIsOpen = 8;
        public static int ShutterIsClosed = 9;
        public static int ShutterIsMoving = 10;
        public static int ShutterTimeout = 11;
        public static int ShutterFehlerWinkelsensor = 12;

    }

    public class ConverterTools
    {
         /// <summary>
         /// Returns a reversed copy; for example, {0x34, 0x12} becomes {0x12, 0x34}. Applied to
         /// BitConverter.GetBytes on a little-endian host, this yields big-endian order.
         /// </summary>
         public static byte[] RevertBytes(byte[] data)
        {
            byte[] result = new byte[data.Length];
            for (int i = data.Length-1, j = 0; i >= 0; i--, j++)
            {
                result[i] = data[j];
            }
            return result;
        }

        /// <summary>
        /// Copies length bytes starting at start into a new array in reverse order. Example: bytes
        /// 0x12 and 0x34 give {0x34, 0x12}, which ToUInt16 reads as 0x1234 on a little-endian host.
        /// Throws if the range runs past the end of data.
        /// </summary>
        public static byte[] RevertBytes(byte[] data, int start, int length)
        {
            byte[] result = new byte[length];
            for (int i = 0, j = start + length - 1; i < length; i++, j--)
            {
                result[i] = data[j];
            }
            return result;
        }

        /// <summary>
        /// Returns bit k of n as 0 or 1; for example, getBit(0x20, 5) is 1.
        /// </summary>
        public static int getBit(int n, int k)
        {
            return (n >> k) & 1;
        }

        /// <summary>
        /// Byte-only counterpart of BaseConnection.SetBit.
        /// </summary>
        public static byte setBit(byte b, int bitNumber)
        {
            return (byte)(b | (1 << bitNumber));
        }
    }
}
