/*
 * Base device record holding a name, an address and a connection status.
 */
namespace QuaveNo
{
    public class PrimesDevice
    {
        public virtual string Name { get; }
        public virtual string Address { get; }

        public virtual int ConnectionStatus { get; set; }
    }
}
