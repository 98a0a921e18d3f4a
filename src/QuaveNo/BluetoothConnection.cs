using System;
using System.Threading;
using Android.Bluetooth;
using Android.Runtime;
using Java.Util;

namespace QuaveNo
{
    /// <summary>
    /// Bluetooth transport for BaseConnection: discovery through the default adapter and an RFCOMM
    /// serial-port socket to the selected device.
    /// </summary>
    public class BluetoothConnection : BaseConnection
    {
        /// <summary>
        /// Well-known UUID of the serial port profile.
        /// </summary>
        private static readonly UUID SerialPortUuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        private BluetoothSocket m_socket;

        public override bool IsEnabled()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            return adapter != null && adapter.IsEnabled;
        }

        public override bool IsDiscovering()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            return adapter != null && adapter.IsDiscovering;
        }

        public override void StartDiscovery()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter != null)
            {
                adapter.StartDiscovery();
            }
        }

        public override void CancelDiscovery()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter != null)
            {
                adapter.CancelDiscovery();
            }
        }

        /// <summary>
        /// Stops discovery, then opens the socket; on failure the device is forgotten, the update
        /// function gets null as a lost link and false is returned.
        /// </summary>
        protected override bool StartConnection()
        {
            try
            {
                // A running discovery slows the connect down, so it is stopped first.
                CancelDiscovery();

                BluetoothDevice device = ((PrimesBlueToothDevice)m_selectedDevice).Device;
                BluetoothSocket socket = device.CreateRfcommSocketToServiceRecord(SerialPortUuid);
                m_socket = socket;
                socket.Connect();
                return true;
            }
            catch (Exception)
            {
                Close();

                // Forgets the device as CloseConnection(false) does for a dropped link, without
                // the Join, since this runs on the connection thread; the address is kept.
                if (m_selectedDevice != null)
                {
                    m_selectedDevice.ConnectionStatus = DataTypeMapping.ConnectionStatus_ConnectionError;
                    m_selectedDevice = null;
                }

                lock (lockObject)
                {
                    try
                    {
                        m_updateFunction?.Invoke(null);
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns 0 at once when nothing is waiting, so Run goes on to Write; otherwise reads into
        /// m_receivedData and returns the count.
        /// </summary>
        protected override int Read()
        {
            BluetoothSocket socket = m_socket;
            if (socket == null)
            {
                throw new Java.IO.IOException("socket closed");
            }

            InputStreamInvoker input = (InputStreamInvoker)socket.InputStream;
            if (input.BaseInputStream.Available() == 0)
            {
                return 0;
            }

            return input.Read(m_receivedData, 0, m_receivedData.Length);
        }

        /// <summary>
        /// Writes every queued buffer in order and keeps the last one for a resend.
        /// </summary>
        protected override void Write()
        {
            BluetoothSocket socket = m_socket;
            if (socket == null)
            {
                return;
            }

            while (m_sendData.Count > 0)
            {
                byte[] buffer = m_sendData.Dequeue();
                socket.OutputStream.Write(buffer, 0, buffer.Length);
                m_previousSendData = buffer;
            }
            socket.OutputStream.Flush();
        }

        /// <summary>
        /// Closes the socket once; later calls and calls without a socket do nothing.
        /// </summary>
        public override void Close()
        {
            BluetoothSocket socket = Interlocked.Exchange(ref m_socket, null);
            if (socket != null)
            {
                try
                {
                    socket.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        protected override void EndConnection()
        {
            Close();
        }
    }
}
