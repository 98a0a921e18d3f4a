/*
 * Wraps a device for the connection list, deriving a display name from it and passing the
 * connection status through to the device.
 */
using Java.Lang;
using QuaveNo;

namespace CalraTro
{
    public class DeviceListItem : Java.Lang.Object
    {
        /// <summary>
        /// Stays "empty" until a non-null Device is assigned; assigning null later keeps the
        /// previous name.
        /// </summary>
        private string m_name = "empty";
        private PrimesDevice m_device;

        public PrimesDevice Device
        {
            get{ 
                return m_device;
            }
            set{ 
                m_device = value;
                if (m_device != null)
                {
                    // Removes every "PRIMES-" occurrence, so "PRIMES-A1" becomes "A1".
                    Name = m_device.Name.Replace("PRIMES-", "");
                }
            }
        }

        public int ConnectionStatus
        {
            get{ 
                // Without a device the status reads as 0 (the grey icon in the list) and writes
                // are ignored.
                if (m_device == null)
                {
                    return 0;
                }
                return m_device.ConnectionStatus;
            }
            set{ 
                if (m_device != null)
                {
                    m_device.ConnectionStatus = value;
                }
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }
    }
}
