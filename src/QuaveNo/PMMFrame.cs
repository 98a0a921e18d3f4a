/*
 * Assembles one received frame byte by byte. Header bytes are collected until the frame type is
 * known, and for the extended measurement type also a two-byte length field. SetupFrameData then
 * sizes Data and seeds it with the two id bytes. The connection loop copies the rest into Data,
 * advancing NumberOfReceivedBytes, and marks the frame complete, so the status moves from Reading
 * to HeaderComplete to DataComplete.
 */
using System;

namespace QuaveNo
{
    public class PMMFrame
    {
        public enum HeaderStatus
        {
            Receiving,
            Complete,
            FormatError,
            Error
        }

        public enum Status
        {
            Reading,
            HeaderComplete,
            DataComplete,
            SyncError,
        }

        /// <summary>
        /// Total frame size including the 2 id bytes; 0 for unknown types.
        /// </summary>
        public int DataLength;

        private byte[] Header;
        public byte[] Data;
        /// <summary>
        /// Number of bytes of Data filled so far. It is already 2 after SetupFrameData gives a
        /// non-zero length.
        /// </summary>
        public int NumberOfReceivedBytes;

        private int m_numberOfHeaderBytes;

        protected int m_numberOfDataBytes;

        private Status m_status;

        private const int Header_HiByte = 0;
        private const int Header_LowByte = 1;
        private const int Header_NormalHeaderCount = 2;
        /// <summary>
        /// Size of the length field in the extended header, so Header_HeaderCount is 2 + 2.
        /// </summary>
        private const int Header_ExtendedHeaderCount = 2;
        private const int Header_HeaderCount = 4;

        public PMMFrame()
        {
            Header = new byte[Header_HeaderCount];
        }

        /// <summary>
        /// Returns Complete once the header is known. Most types finish after two bytes, and
        /// MeasurementFrame121 after four. Example: bytes 0x12 and 0x34 give type 0x1234, which
        /// completes at once.
        /// </summary>
        public HeaderStatus AddHeaderByte(byte headerByte)
        {
            if (m_numberOfHeaderBytes < Header_NormalHeaderCount)
            {
                Header[m_numberOfHeaderBytes] = headerByte;
                m_numberOfHeaderBytes++;

                if (m_numberOfHeaderBytes >= Header_NormalHeaderCount)
                {
                    ushort type = BitConverter.ToUInt16(ConverterTools.RevertBytes(Header, Header_HiByte, Header_NormalHeaderCount), 0);

                    if (DataTypeMapping.MeasurementFrame121 != type)
                    {
                        SetupFrameData();
                        return HeaderStatus.Complete;
                    }
                }
            }
            else
            { 
                // Bytes past the second are stored only for the extended type. Anything else
                // reports FormatError and does not store the byte.
                if (DataTypeMapping.MeasurementFrame121 == BitConverter.ToUInt16(ConverterTools.RevertBytes(Header, Header_HiByte, Header_NormalHeaderCount), 0))
                {
                    Header[m_numberOfHeaderBytes] = headerByte;
                    m_numberOfHeaderBytes++;

                    if (m_numberOfHeaderBytes >= Header_HeaderCount)
                    {
                        SetupFrameData();
                        return HeaderStatus.Complete;
                    }
                }
                else
                {
                    return HeaderStatus.FormatError;
                }
            }
            return HeaderStatus.Receiving;
        }

        public bool IsDataComplete()
        {
            return m_status == Status.DataComplete;
        }

        public bool IsInitialized()
        {
            return m_status == Status.HeaderComplete || m_status == Status.DataComplete;
        }

        public void SetDataComplete()
        {
            m_status = Status.DataComplete;
        }

        /// <summary>
        /// Chooses DataLength from the frame id. For MeasurementFrame121 it takes the big-endian
        /// length in header bytes 2 and 3 minus 2, and treats a result below 2 as 0; for example, a
        /// length of 0x0040 gives 62. Unknown ids get 0 and end up complete with empty Data, which
        /// the connection loop discards.
        /// </summary>
        protected void SetupFrameData()
        {
            ushort frameType = BitConverter.ToUInt16(ConverterTools.RevertBytes(Header, Header_HiByte, Header_NormalHeaderCount), 0);

            if (DataTypeMapping.MeasurementFrame == frameType)
            {
                DataLength = DataTypeMapping.FrameType1Size;
            }
            else if (DataTypeMapping.MeasurementFrame121 == frameType)
            {
                int frameLength = BitConverter.ToUInt16(ConverterTools.RevertBytes(Header, Header_NormalHeaderCount, Header_ExtendedHeaderCount), 0) - 2;
                DataLength = frameLength >= Header_NormalHeaderCount ? frameLength : 0;
            }
            else if (DataTypeMapping.EEpromDataFrame == frameType)
            {
                DataLength = 3 + 1024;
            }
            else if (DataTypeMapping.ErrorFrame == frameType)
            {
                DataLength = 3;
            }
            

            if (DataLength > 0)
            {
                Data = new byte[DataLength];
                // The id bytes start Data so PMMMeasurement can read the frame type from Data[0]
                // and Data[1]. The extended length bytes are not copied.
                Data[NumberOfReceivedBytes++] = Header[Header_HiByte];
                Data[NumberOfReceivedBytes++] = Header[Header_LowByte];


                m_status = Status.HeaderComplete;
                return;
            }

            Data = new byte[DataLength];

            m_status = Status.DataComplete;
        }
    }
}
