// Stand-in of Xamarin.Android's Bluetooth API (Android.Bluetooth with the Java.IO, Java.Util and
// Android.Runtime pieces it uses), backed by the host-side radio in StandIn.Radio.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;

namespace Android.Bluetooth
{
    /// <summary>
    /// The phone's adapter; its state lives in StandIn.Radio.
    /// </summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        private static readonly BluetoothAdapter s_default = new BluetoothAdapter();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter
        {
            get { return s_default; }
        }

        public bool IsEnabled
        {
            get { return StandIn.Radio.IsEnabled; }
        }

        public bool IsDiscovering
        {
            get { return StandIn.Radio.IsDiscovering; }
        }

        /// <summary>
        /// Turns the adapter on at once.
        /// </summary>
        public bool Enable()
        {
            StandIn.Radio.Enable();
            return true;
        }

        /// <summary>
        /// Starts a discovery; false and no broadcast while the adapter is off.
        /// </summary>
        public bool StartDiscovery()
        {
            return StandIn.Radio.StartDiscovery();
        }

        /// <summary>
        /// Ends a running discovery at once; false while the adapter is off.
        /// </summary>
        public bool CancelDiscovery()
        {
            return StandIn.Radio.CancelDiscovery();
        }
    }

    /// <summary>
    /// A remote device; equal to every other object with the same address.
    /// </summary>
    public sealed class BluetoothDevice : Java.Lang.Object, Android.OS.IParcelable
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// A socket to the device; every stand-in peer offers the serial-port service.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid)
        {
            return new BluetoothSocket(this);
        }

        public override bool Equals(object obj)
        {
            BluetoothDevice other = obj as BluetoothDevice;
            return other != null && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Address == null ? 0 : Address.ToUpperInvariant().GetHashCode();
        }
    }

    /// <summary>
    /// An RFCOMM socket; after Connect its streams carry bytes to and from the peer.
    /// </summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        private readonly object m_lock = new object();
        private StandIn.RadioLink m_link;
        private bool m_closed;

        internal BluetoothSocket(BluetoothDevice device)
        {
            RemoteDevice = device;
            InputStream = new Android.Runtime.InputStreamInvoker(new SocketInputStream(this));
            OutputStream = new Android.Runtime.OutputStreamInvoker(new SocketOutputStream(this));
        }

        public BluetoothDevice RemoteDevice { get; private set; }

        public System.IO.Stream InputStream { get; private set; }

        public System.IO.Stream OutputStream { get; private set; }

        /// <summary>
        /// Opens the link; throws Java.IO.IOException when the peer is off, away or refuses.
        /// </summary>
        public void Connect()
        {
            lock (m_lock)
            {
                if (m_closed)
                {
                    throw new Java.IO.IOException("socket closed");
                }
                if (m_link != null)
                {
                    throw new Java.IO.IOException("already connected");
                }
            }
            StandIn.RadioLink link = StandIn.Radio.Open(RemoteDevice);
            if (link == null)
            {
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            bool closedMeanwhile;
            lock (m_lock)
            {
                closedMeanwhile = m_closed;
                if (!closedMeanwhile)
                {
                    m_link = link;
                }
            }
            if (closedMeanwhile)
            {
                link.Close();
                throw new Java.IO.IOException("socket closed");
            }
        }

        /// <summary>
        /// Closes the socket and drops its link; later calls do nothing.
        /// </summary>
        public void Close()
        {
            StandIn.RadioLink link;
            lock (m_lock)
            {
                m_closed = true;
                link = m_link;
            }
            if (link != null)
            {
                link.Close();
            }
        }

        /// <summary>
        /// The open link, or IOException when the socket is closed or not connected.
        /// </summary>
        internal StandIn.RadioLink Link
        {
            get
            {
                lock (m_lock)
                {
                    if (m_closed)
                    {
                        throw new Java.IO.IOException("socket closed");
                    }
                    if (m_link == null)
                    {
                        throw new Java.IO.IOException("socket not connected");
                    }
                    return m_link;
                }
            }
        }

        /// <summary>
        /// The socket's Java input stream.
        /// </summary>
        private sealed class SocketInputStream : Java.IO.InputStream
        {
            private readonly BluetoothSocket m_socket;

            public SocketInputStream(BluetoothSocket socket)
            {
                m_socket = socket;
            }

            public override int Available()
            {
                return m_socket.Link.AppAvailable();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return m_socket.Link.AppRead(buffer, offset, count);
            }
        }

        /// <summary>
        /// The socket's Java output stream.
        /// </summary>
        private sealed class SocketOutputStream : Java.IO.OutputStream
        {
            private readonly BluetoothSocket m_socket;

            public SocketOutputStream(BluetoothSocket socket)
            {
                m_socket = socket;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                m_socket.Link.AppWrite(buffer, offset, count);
            }
        }
    }
}

namespace Java.IO
{
    public class IOException : System.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public abstract class InputStream : Java.Lang.Object
    {
        /// <summary>
        /// Bytes that can be read without blocking.
        /// </summary>
        public virtual int Available()
        {
            return 0;
        }

        /// <summary>
        /// Blocks until at least one byte is there; -1 at the end of the stream.
        /// </summary>
        public abstract int Read(byte[] buffer, int offset, int count);
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer, int offset, int count);
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid m_value;

        private UUID(Guid value)
        {
            m_value = value;
        }

        /// <summary>
        /// Parses the 8-4-4-4-12 hex form; throws ArgumentException for anything else.
        /// </summary>
        public static UUID FromString(string name)
        {
            Guid value;
            if (name == null || !Guid.TryParseExact(name, "D", out value))
            {
                throw new ArgumentException("Invalid UUID string: " + name);
            }
            return new UUID(value);
        }

        public override bool Equals(object obj)
        {
            UUID other = obj as UUID;
            return other != null && other.m_value == m_value;
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }

        public override string ToString()
        {
            return m_value.ToString("D");
        }
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// A .NET stream over a Java input stream; -1 from Java reads as 0.
    /// </summary>
    public class InputStreamInvoker : System.IO.Stream
    {
        public InputStreamInvoker(Java.IO.InputStream stream)
        {
            BaseInputStream = stream;
        }

        public Java.IO.InputStream BaseInputStream { get; private set; }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = BaseInputStream.Read(buffer, offset, count);
            return read < 0 ? 0 : read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A .NET stream over a Java output stream.
    /// </summary>
    public class OutputStreamInvoker : System.IO.Stream
    {
        public OutputStreamInvoker(Java.IO.OutputStream stream)
        {
            BaseOutputStream = stream;
        }

        public Java.IO.OutputStream BaseOutputStream { get; private set; }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            BaseOutputStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// A device on the far side of the radio (the stand-in meter).
    /// </summary>
    public interface IRadioPeer
    {
        string Name { get; }

        string Address { get; }

        /// <summary>
        /// Only a peer in range is found by discovery and can be connected.
        /// </summary>
        bool InRange { get; }

        /// <summary>
        /// Takes a link the phone opened to it; false refuses it, and Connect fails.
        /// </summary>
        bool Accept(RadioLink link);
    }

    /// <summary>
    /// A duplex byte pipe between a phone socket and a peer; the public members are the peer's
    /// end, the internal App* members the socket's.
    /// </summary>
    public sealed class RadioLink
    {
        private readonly object m_lock = new object();
        private readonly Queue<byte> m_toPeer = new Queue<byte>();
        private readonly Queue<byte> m_toApp = new Queue<byte>();
        private bool m_open = true;

        internal RadioLink(IRadioPeer peer)
        {
            Peer = peer;
        }

        public IRadioPeer Peer { get; private set; }

        public bool IsOpen
        {
            get
            {
                lock (m_lock)
                {
                    return m_open;
                }
            }
        }

        /// <summary>
        /// Peer side: blocks until the phone sent bytes; 0 once the link has dropped.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                while (m_open && m_toPeer.Count == 0)
                {
                    Monitor.Wait(m_lock);
                }
                if (!m_open)
                {
                    return 0;
                }
                return Take(m_toPeer, buffer, offset, count);
            }
        }

        /// <summary>
        /// Peer side: sends bytes to the phone; false when the link has dropped.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                if (!m_open)
                {
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    m_toApp.Enqueue(buffer[offset + i]);
                }
                Monitor.PulseAll(m_lock);
                return true;
            }
        }

        /// <summary>
        /// Drops the link from either side; ActionAclDisconnected follows once.
        /// </summary>
        public void Close()
        {
            Drop(true);
        }

        /// <summary>
        /// Socket side: waiting bytes; IOException once the link dropped and nothing is left.
        /// </summary>
        internal int AppAvailable()
        {
            lock (m_lock)
            {
                if (m_toApp.Count == 0 && !m_open)
                {
                    throw new Java.IO.IOException("bt socket closed");
                }
                return m_toApp.Count;
            }
        }

        /// <summary>
        /// Socket side: blocks until bytes arrive; IOException once the link dropped and nothing is left.
        /// </summary>
        internal int AppRead(byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                if (count == 0)
                {
                    return 0;
                }
                while (m_open && m_toApp.Count == 0)
                {
                    Monitor.Wait(m_lock);
                }
                if (m_toApp.Count == 0)
                {
                    throw new Java.IO.IOException("bt socket closed, read return: -1");
                }
                return Take(m_toApp, buffer, offset, count);
            }
        }

        /// <summary>
        /// Socket side: sends bytes to the peer; IOException once the link dropped.
        /// </summary>
        internal void AppWrite(byte[] buffer, int offset, int count)
        {
            lock (m_lock)
            {
                if (!m_open)
                {
                    throw new Java.IO.IOException("Broken pipe");
                }
                for (int i = 0; i < count; i++)
                {
                    m_toPeer.Enqueue(buffer[offset + i]);
                }
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>
        /// Ends the link once; wakes blocked readers and tells the radio.
        /// </summary>
        internal void Drop(bool broadcast)
        {
            lock (m_lock)
            {
                if (!m_open)
                {
                    return;
                }
                m_open = false;
                m_toPeer.Clear();
                Monitor.PulseAll(m_lock);
            }
            Radio.LinkDropped(this, broadcast);
        }

        private static int Take(Queue<byte> queue, byte[] buffer, int offset, int count)
        {
            int taken = 0;
            while (taken < count && queue.Count > 0)
            {
                buffer[offset + taken] = queue.Dequeue();
                taken++;
            }
            return taken;
        }
    }

    /// <summary>
    /// The host-side radio: the adapter state, the peers in reach and the open links.
    /// </summary>
    public static class Radio
    {
        public const int DiscoveryMilliseconds = 3000;

        private static readonly object s_lock = new object();
        private static readonly List<IRadioPeer> s_peers = new List<IRadioPeer>();
        private static readonly List<RadioLink> s_links = new List<RadioLink>();
        private static bool s_enabled;
        private static bool s_discovering;
        private static int s_discoveryRun;
        private static Timer s_discoveryTimer;

        /// <summary>
        /// Adapter off, discovery stopped, links closed without broadcasts, no peers.
        /// </summary>
        public static void Reset()
        {
            List<RadioLink> links;
            lock (s_lock)
            {
                s_enabled = false;
                s_discovering = false;
                s_discoveryRun++;
                StopTimer();
                s_peers.Clear();
                links = new List<RadioLink>(s_links);
                s_links.Clear();
            }
            foreach (RadioLink link in links)
            {
                link.Drop(false);
            }
        }

        /// <summary>
        /// Puts a peer within reach; a running discovery finds it if it is in range.
        /// </summary>
        public static void Add(IRadioPeer peer)
        {
            lock (s_lock)
            {
                if (s_peers.Contains(peer))
                {
                    return;
                }
                s_peers.Add(peer);
                if (s_discovering && peer.InRange)
                {
                    Host.SendBroadcast(Found(peer));
                }
            }
        }

        /// <summary>
        /// A peer calls this after its InRange changed: out of range drops its links, back in
        /// range a running discovery finds it.
        /// </summary>
        public static void RangeChanged(IRadioPeer peer)
        {
            List<RadioLink> drop = new List<RadioLink>();
            lock (s_lock)
            {
                if (!s_peers.Contains(peer))
                {
                    return;
                }
                if (peer.InRange)
                {
                    if (s_discovering)
                    {
                        Host.SendBroadcast(Found(peer));
                    }
                }
                else
                {
                    drop.AddRange(s_links.FindAll(l => l.Peer == peer));
                }
            }
            foreach (RadioLink link in drop)
            {
                link.Drop(true);
            }
        }

        internal static bool IsEnabled
        {
            get
            {
                lock (s_lock)
                {
                    return s_enabled;
                }
            }
        }

        internal static bool IsDiscovering
        {
            get
            {
                lock (s_lock)
                {
                    return s_discovering;
                }
            }
        }

        internal static void Enable()
        {
            lock (s_lock)
            {
                s_enabled = true;
            }
        }

        /// <summary>
        /// Started, then Found for each peer in range, then Finished after DiscoveryMilliseconds.
        /// </summary>
        internal static bool StartDiscovery()
        {
            lock (s_lock)
            {
                if (!s_enabled)
                {
                    return false;
                }
                if (s_discovering)
                {
                    return true;
                }
                s_discovering = true;
                int run = ++s_discoveryRun;
                Host.SendBroadcast(new Intent(Android.Bluetooth.BluetoothAdapter.ActionDiscoveryStarted));
                foreach (IRadioPeer peer in s_peers)
                {
                    if (peer.InRange)
                    {
                        Host.SendBroadcast(Found(peer));
                    }
                }
                StopTimer();
                s_discoveryTimer = new Timer(state => FinishDiscovery((int)state), run, DiscoveryMilliseconds, Timeout.Infinite);
            }
            return true;
        }

        internal static bool CancelDiscovery()
        {
            lock (s_lock)
            {
                if (!s_enabled)
                {
                    return false;
                }
                if (s_discovering)
                {
                    EndDiscovery();
                }
            }
            return true;
        }

        /// <summary>
        /// Opens a link to the in-range peer with the device's address; null when that fails.
        /// </summary>
        internal static RadioLink Open(Android.Bluetooth.BluetoothDevice device)
        {
            IRadioPeer peer;
            RadioLink link;
            lock (s_lock)
            {
                peer = s_enabled ? FindPeer(device.Address) : null;
                if (peer == null || !peer.InRange)
                {
                    return null;
                }
                link = new RadioLink(peer);
                s_links.Add(link);
            }
            if (!peer.Accept(link))
            {
                link.Drop(false);
                return null;
            }
            return link;
        }

        /// <summary>
        /// Forgets a dropped link and broadcasts ActionAclDisconnected for its peer.
        /// </summary>
        internal static void LinkDropped(RadioLink link, bool broadcast)
        {
            lock (s_lock)
            {
                if (!s_links.Remove(link) || !broadcast)
                {
                    return;
                }
                Intent intent = new Intent(Android.Bluetooth.BluetoothDevice.ActionAclDisconnected);
                intent.PutExtra(Android.Bluetooth.BluetoothDevice.ExtraDevice, new Android.Bluetooth.BluetoothDevice(link.Peer.Name, link.Peer.Address));
                Host.SendBroadcast(intent);
            }
        }

        private static void FinishDiscovery(int run)
        {
            lock (s_lock)
            {
                if (!s_discovering || run != s_discoveryRun)
                {
                    return;
                }
                EndDiscovery();
            }
        }

        // Callers hold s_lock.
        private static void EndDiscovery()
        {
            s_discovering = false;
            s_discoveryRun++;
            StopTimer();
            Host.SendBroadcast(new Intent(Android.Bluetooth.BluetoothAdapter.ActionDiscoveryFinished));
        }

        private static void StopTimer()
        {
            if (s_discoveryTimer != null)
            {
                s_discoveryTimer.Dispose();
                s_discoveryTimer = null;
            }
        }

        private static IRadioPeer FindPeer(string address)
        {
            return s_peers.Find(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        private static Intent Found(IRadioPeer peer)
        {
            Intent intent = new Intent(Android.Bluetooth.BluetoothDevice.ActionFound);
            intent.PutExtra(Android.Bluetooth.BluetoothDevice.ExtraDevice, new Android.Bluetooth.BluetoothDevice(peer.Name, peer.Address));
            return intent;
        }
    }
}
