/*
 * Wraps an Android BluetoothDevice as a PrimesDevice and takes its name and address from it. When
 * no device was given it returns empty strings, which AddDevice rejects for having no name.
 */
using System;
using Android.Bluetooth;

namespace QuaveNo
{
    public class PrimesBlueToothDevice : PrimesDevice
    {
        public BluetoothDevice Device { get; private set; }

        public override string Name
        {
            get
            {
                if (Device == null)
                    return String.Empty;

                return Device.Name;
            }
        }

        public override string Address
        {
            get
            {
                if (Device == null)
                    return String.Empty;

                return Device.Address;
            }
        }

        public PrimesBlueToothDevice(BluetoothDevice device)
        {
            Device = device;
        }
    }
}
