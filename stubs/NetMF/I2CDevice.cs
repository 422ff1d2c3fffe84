// Stand-in for the runtime's I2C bus (Microsoft.SPOT.Hardware.I2CDevice) and for the one device
// on it that the firmware reads, an LTC2485 ADC. A device answers at the address it was made
// with; Execute runs each transaction against the device at the configured address.
using System;
using System.Collections.Generic;

namespace Microsoft.SPOT.Hardware
{
    public class I2CDevice : IDisposable
    {
        private static readonly Dictionary<ushort, I2CBusDevice> bus = new Dictionary<ushort, I2CBusDevice>();

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public Configuration Config { get; set; }

        internal static void Attach(ushort address, I2CBusDevice device)
        {
            lock (bus) bus[address] = device;
        }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CReadTransaction(buffer);
        }

        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CWriteTransaction(buffer);
        }

        /// <summary>
        /// Returns the number of bytes moved, 0 when no device answers at the address.
        /// </summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            I2CBusDevice device;
            lock (bus)
                if (!bus.TryGetValue(Config.Address, out device)) return 0;

            int moved = 0;
            foreach (I2CTransaction xAction in xActions)
            {
                if (xAction is I2CReadTransaction) device.Read(xAction.Buffer);
                else device.Write(xAction.Buffer);
                moved += xAction.Buffer.Length;
            }
            return moved;
        }

        public void Dispose()
        {
        }

        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
                ClockRateKhz = clockRateKhz;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;

            protected I2CTransaction(byte[] buffer)
            {
                Buffer = buffer;
            }
        }

        public class I2CReadTransaction : I2CTransaction
        {
            internal I2CReadTransaction(byte[] buffer) : base(buffer) { }
        }

        public class I2CWriteTransaction : I2CTransaction
        {
            internal I2CWriteTransaction(byte[] buffer) : base(buffer) { }
        }
    }

    public abstract class I2CBusDevice
    {
        protected I2CBusDevice(ushort address)
        {
            I2CDevice.Attach(address, this);
        }

        public abstract void Write(byte[] buffer);

        public abstract void Read(byte[] buffer);
    }

    /// <summary>
    /// An LTC2485 ADC: it takes the write of its mode byte and answers a 4-byte read with the
    /// conversion word, most significant byte first.
    /// </summary>
    public class LTC2485 : I2CBusDevice
    {
        public LTC2485(ushort address) : base(address) { }

        public uint ConversionWord { get; set; }

        public byte Mode { get; private set; }

        public override void Write(byte[] buffer)
        {
            Mode = buffer[0];
        }

        public override void Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length && i < 4; i++)
                buffer[i] = (byte)(ConversionWord >> (24 - 8 * i));
        }
    }
}
