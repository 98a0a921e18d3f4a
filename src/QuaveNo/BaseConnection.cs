/*
 * Manages one device connection on a background thread. Connect records the chosen device and
 * starts Run, which opens the link through the overridable StartConnection, queues a command
 * frame, then loops reading bytes. Received bytes are assembled into PMMFrame objects, and each
 * finished frame goes to the registered update function. Send only queues outgoing buffers, while
 * the overridable Read and Write hooks do the transport work on a countdown timer. Send,
 * SetUpdateFunction and each loop pass take lockObject, and CloseConnection stops the loop by
 * clearing the running flag and joining the thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Bluetooth;
using Android.Content;
using Android.Util;
using Android.Widget;
using System.Threading;
using Android.Media;
using System.Linq;

namespace QuaveNo
{
    public class BaseConnection
    {
        protected string m_address = String.Empty;

        protected PrimesDevice m_selectedDevice;
        protected Thread m_connectionThread;

        /// <summary>
        /// Buffers waiting to be written. Connect replaces this with a fresh queue, so anything
        /// still queued from an earlier connection is dropped.
        /// </summary>
        protected Queue<byte[]> m_sendData = new Queue<byte[]>();

        /// <summary>
        /// While IsInitialized is false, Run queues this buffer again on every write cycle. Run
        /// clears it when a connection starts.
        /// </summary>
        protected byte[] m_previousSendData;

        /// <summary>
        /// Request id of the last accepted Send. A non-zero id equal to this one is ignored while
        /// the queue still holds data.
        /// </summary>
        protected int m_lastRequest;

        /// <summary>
        /// Milliseconds until the next write cycle. Run subtracts each pass's sleep time and calls
        /// Write once this reaches zero or below. Send sets it to 0 when it fills an empty queue,
        /// so the next pass writes at once.
        /// </summary>
        protected int m_writeTimer;

        /// <summary>
        /// Set by a requested close. While it is true, an unrequested close does nothing; Connect
        /// resets it.
        /// </summary>
        protected bool m_cleanDisconnect;

        /// <summary>
        /// Guards the send queue, write timer and update function between callers and the Run loop.
        /// The loop holds it through Read, parsing and the update callback. C# locks are reentrant,
        /// so the callback can call Send on the same thread without blocking.
        /// </summary>
        protected object lockObject = new object();

        /// <summary>
        /// Receive buffer. Run parses the first n bytes, where n is the count returned by Read.
        /// </summary>
        protected byte[] m_receivedData = new byte[1024];

        /// <summary>
        /// Volatile so the loop thread sees the stop request from CloseConnection without taking a
        /// lock.
        /// </summary>
        private volatile bool m_isRunning = true;

        public bool IsInitialized { get; set; }

        private List<PrimesDevice> m_devices = new List<PrimesDevice>();

        protected UpdateFunction m_updateFunction;

        /// <summary>
        /// Frame currently being assembled, which can span several Read calls. It is null between
        /// frames.
        /// </summary>
        private PMMFrame m_activeFrame;


        public String Address { get { return m_address; } }

        public List<PrimesDevice> Devices { get { return m_devices; } }

        public bool WasCleanDisconnect()
        {
            return m_cleanDisconnect;
        }

        public PrimesDevice GetConnectedDevice()
        {
            return m_selectedDevice;
        }

        public void ClearDevices()
        {
            m_devices.Clear();
        }

        public virtual bool IsEnabled()
        {
            return false;
        }

        public virtual bool IsDiscovering()
        {
            return false;
        }

        public virtual void StartDiscovery()
        {

        }

        public virtual void CancelDiscovery()
        {

        }

        /// <summary>
        /// Matches by name only and removes the first match. The break is required because removing
        /// from a List inside foreach makes the next iteration throw.
        /// </summary>
        private void RemoveDevice( PrimesDevice device )
        {
            if (device == null || String.IsNullOrEmpty(device.Name))
                return;

            foreach (PrimesDevice item in m_devices)
            {
                if( item.Name.Equals( device.Name ) )
                {
                    m_devices.Remove(item);
                    break;
                }
            }
        }
        /// <summary>
        /// Accepts only devices whose name contains "primes" in any letter case. A device whose
        /// exact name is already listed is skipped, so rediscovered devices are not added twice.
        /// </summary>
        public void AddDevice(PrimesDevice device)
        {
            if (device == null || String.IsNullOrEmpty(device.Name))
                return;

            if (!device.Name.ToLower().Contains("primes"))
                return;

            foreach (PrimesDevice item in m_devices)
            {
                if (item.Name.Equals(device.Name))
                {
                    return;
                }
            }

            m_devices.Add(device);
        }

        /// <summary>
        /// Resets per-connection state, then starts Run on a background thread, which does not keep
        /// the process alive on exit.
        /// </summary>
        public void Connect(PrimesDevice item)
        {
            item.ConnectionStatus = DataTypeMapping.ConnectionStatus_Connecting;

            m_address = item.Address;
            m_selectedDevice = item;

            m_isRunning = true;
            m_cleanDisconnect = false;

            m_sendData = new Queue<byte[]>();
            m_lastRequest = 0;

            IsInitialized = false;

            m_connectionThread = new Thread(Run);
            m_connectionThread.IsBackground = true;
            m_connectionThread.Start();
        }

        /// <summary>
        /// When requested is true, this marks a clean close, stops and joins the thread, calls
        /// Close and forgets the device. When requested is false (a lost link), it tears down the
        /// same way unless a clean close already happened, then marks the device with a connection
        /// error and removes it from Devices.
        /// </summary>
        public void CloseConnection(bool requested)
        {
            // Connection should be closed by user, Therefore clean disconnect

            if (requested)
            {
                m_cleanDisconnect = true;
                if (m_connectionThread != null)
                {
                    try
                    {
                        // Clearing the flag ends the Run loop after its current pass. Join then
                        // waits until EndConnection has run, and only after that is Close called.
                        m_isRunning = false;
                        m_connectionThread.Join();
                        Close();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        m_connectionThread = null;
                    }
                }

                m_address = string.Empty;
                m_selectedDevice = null;
            }
            else 
            { 
                if (!m_cleanDisconnect)
                {
                    if (m_connectionThread != null)
                    {
                        try
                        {
                            m_isRunning = false;
                            m_connectionThread.Join();
                            Close();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            m_connectionThread = null;
                        }
                    }

                    if (m_selectedDevice != null)
                    {
                        m_selectedDevice.ConnectionStatus = DataTypeMapping.ConnectionStatus_ConnectionError;
                        RemoveDevice(m_selectedDevice);
                        m_selectedDevice = null;
                    }

                    m_cleanDisconnect = false;
                }
            }
        }

        public void SetUpdateFunction(UpdateFunction func)
        {
            lock (lockObject)
            {
                try
                {
                    m_updateFunction = func;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns b with bit bitNumber set; for example, SetBit(0, 5) gives 32 (0x20).
        /// </summary>
        public static byte SetBit(byte b, int bitNumber)
        {
            return (byte)(b | (1 << bitNumber));
        }

        public static int SetBit(int b, int bitNumber)
        {
            return b | (1 << bitNumber);
        }

        /// <summary>
        /// Opens the transport. The base returns false, so without an override Run calls
        /// EndConnection and ends at once.
        /// </summary>
        protected virtual bool StartConnection()
        {
            return false;
        }

        protected virtual void EndConnection()
        {

        }

        /// <summary>
        /// Copies as many bytes as are both available and still needed into the active frame, then
        /// returns the new read position. Example: a 51-byte frame holding 2 bytes, with 30 bytes
        /// read and 10 used, copies min(20, 49) = 20 bytes and returns 30. On completion the frame
        /// goes to the update function, whose exceptions are swallowed so the read loop keeps
        /// going.
        /// </summary>
        private int HandleDataFrame(byte[] receivedData, int receivedByteCount, int usedByteCount)
        {
            int dataNeeded = Math.Min(receivedByteCount - usedByteCount, m_activeFrame.DataLength - m_activeFrame.NumberOfReceivedBytes);

            Array.Copy(receivedData, usedByteCount, m_activeFrame.Data, m_activeFrame.NumberOfReceivedBytes, dataNeeded);

            m_activeFrame.NumberOfReceivedBytes += dataNeeded;
            usedByteCount += dataNeeded;

            if (m_activeFrame.NumberOfReceivedBytes == m_activeFrame.DataLength)
            {
                m_activeFrame.SetDataComplete();

                try
                {
                    m_updateFunction?.Invoke(m_activeFrame);
                }
                catch (Exception e)
                {

                }

                m_activeFrame = null;
            }

            return usedByteCount;
        }

        protected virtual int Read()
        {
            return 0;
        }

        /// <summary>
        /// Enqueues all buffers as one request. Request 0 is always queued, but a non-zero request
        /// equal to the last one is dropped while the queue is not empty. Example: Send(a, 5)
        /// followed by Send(b, 5) before a is written queues only a.
        /// </summary>
        public void Send(List<byte[]> buffers, int request = 0)
        {
            lock (lockObject)
            {
                bool empty = m_sendData.Count == 0;

                if (request == 0 || request != m_lastRequest || empty)
                {
                    foreach (byte[] buffer in buffers)
                    {
                        m_sendData.Enqueue(buffer);
                    }

                    m_lastRequest = request;

                    if (empty)
                    {
                        m_writeTimer = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Single-buffer form with the same request rule as the list overload.
        /// </summary>
        public void Send( byte[] buffer, int request = 0)
        {
            lock (lockObject)
            {
                bool empty = m_sendData.Count == 0;

                if (request == 0 || request != m_lastRequest || empty)
                {
                    m_sendData.Enqueue(buffer);

                    m_lastRequest = request;

                    if (empty)
                    {
                        m_writeTimer = 0;
                    }
                }
            }
        }

        protected virtual void Write()
        {

        }

        public virtual void Close()
        {

        }


        public void Run()
        {
            if (!StartConnection())
            {
                EndConnection();
                return;
            }

            IsInitialized = false;

            m_previousSendData = null;

            // Builds the 3-byte command frame: the frame id in big-endian order, followed by a
            // control byte of 0x20.
            byte[] buffer = new byte[3];
            byte[] data = ConverterTools.RevertBytes(BitConverter.GetBytes(DataTypeMapping.CommandFrame));
            Array.Copy(data, 0, buffer, 0, 2);
            byte controlByte = 0;
            controlByte = ConverterTools.setBit(controlByte, 5); // LogMode
            buffer[2] = controlByte;
            this.Send(buffer);

            try
            {
                while (m_isRunning)
                {
                    int running_Sleep_Time = 10;

                    lock (lockObject)
                    {
                        int numberOfReceivedBytes = Read();

                        if (numberOfReceivedBytes > 0)
                        {
                            int usedReceivedBytes = 0;
                            // Each pass either creates a frame, feeds it one header byte, copies
                            // data in bulk, or drops a frame that is already complete. Creating or
                            // dropping a frame consumes no byte.
                            while (usedReceivedBytes < numberOfReceivedBytes && m_isRunning)
                            {
                                if (m_activeFrame == null)
                                {
                                    m_activeFrame = new PMMFrame();
                                }
                                else if (!m_activeFrame.IsInitialized())
                                {
                                    m_activeFrame.AddHeaderByte(m_receivedData[usedReceivedBytes++]);
                                }
                                else if (!m_activeFrame.IsDataComplete())
                                {
                                    usedReceivedBytes = HandleDataFrame(m_receivedData, numberOfReceivedBytes, usedReceivedBytes);
                                }
                                else
                                {
                                    // Reached when the header held an unknown frame type, which
                                    // gets length 0 and is marked complete at once. Its two bytes
                                    // are discarded and parsing restarts on the next byte.
                                    m_activeFrame = null;
                                }
                            }

                            if (!m_isRunning)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Nothing was read, so the loop sleeps longer and the write timer
                            // counts down faster per pass.
                            running_Sleep_Time = 100;
                        }

                        // With 10 ms passes while data flows and 100 ms passes when idle, Write
                        // runs roughly every 1.5 s of sleep time.
                        if (m_writeTimer <= 0)
                        {
                            // Until the link is marked initialized, the remembered request is
                            // queued again on each write cycle, so an unanswered request repeats.
                            if (!IsInitialized && m_previousSendData != null)
                            {
                                Send(m_previousSendData);
                            }

                            Write();

                            m_writeTimer = 1500;
                        }
                        else
                        {
                            m_writeTimer -= running_Sleep_Time;
                        }
                    }
                    // Sleeping outside the lock lets Send and SetUpdateFunction get in between
                    // passes.
                    Thread.Sleep(running_Sleep_Time);
                }
            }
            catch (Exception)
            {
            }

            // Reached when the loop ends or throws; exceptions are swallowed, so the transport is
            // still released here.
            EndConnection();
        }
    }
}
