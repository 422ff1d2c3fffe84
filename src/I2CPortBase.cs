/*
 * Gives each I2C peripheral on a motherboard slot access to one I2C bus device that all instances
 * share. Each instance keeps its own Config and slot number. Execute applies that Config to the
 * shared device inside a static lock before running the transactions, so different devices can
 * take turns on one bus. Constructing an instance enables the slot's motherboard port and records
 * the slot in a static mask, which IsolatePort and UnisolatePort use to switch the other recorded
 * slots off and on. Instances are counted, and the shared device is released only when the last
 * one is disposed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class I2CPortBase
    {
        private bool _isDiposed;
        private static object _executelock = new object();
        
        public I2CDevice.Configuration Config;
        /// <summary>
        /// Created by the first constructor from that instance's configuration. Later instances
        /// reuse it and only store their own Config.
        /// </summary>
        protected static I2CDevice G400I2C;

        private static int _instanceCount;
        private MotherBoard _mb;

        [Flags]
        private enum FlPorts
        {
            En0 = 0x01,
            En1 = 0x02,
            En2 = 0x04,
            En3 = 0x08,
            En4 = 0x10,
            En5 = 0x20,
            En6 = 0x40
        }

        private static FlPorts _flPorts;

        private int _slotNumber;

        public int SlotNumber
        {

            get { return _slotNumber; }
            protected set { _slotNumber = value; }
        }


        public I2CPortBase(I2CDevice.Configuration config, int slotnumber)
        {
            if (config == null)
                throw new ArgumentNullException("Argument Null Exception in I2CPortBase Constructor");

            Config = config;

            if (G400I2C == null)
            {
                G400I2C = new I2CDevice(config);
            }

            SlotNumber = slotnumber;
            _mb = MotherBoard.Instance;
            _instanceCount++;
            // Records the slot in a static bitmask of slots in use; for example, slot 3 sets bit
            // 0x08 (En3).
            _flPorts |= (FlPorts)(1 << slotnumber);

            EnablePort(); // will get called on every construction
            Thread.Sleep(1);
        }

        public I2CDevice.I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            if (_isDiposed)
                throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateReadTransaction");

            return I2CDevice.CreateReadTransaction(buffer);
        }

        public I2CDevice.I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            if (_isDiposed)
                throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateWriteTransaction");

            return I2CDevice.CreateWriteTransaction(buffer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Dispose(bool fDisposing)
        {
            if (!_isDiposed)
            {
                try
                {
                    // Each instance counts down once, and the shared device is disposed only when
                    // the count reaches zero. With three instances, the third Dispose releases it
                    // and nulls the field, so a later constructor builds a new one. The finally
                    // block marks this instance disposed on every path.
                    if (_instanceCount <= 0) return;
                    _instanceCount--;

                    if (_instanceCount != 0) return;

                    if (G400I2C == null) return;
                    G400I2C.Dispose();
                    G400I2C = null;
                }
                finally
                {
                    _isDiposed = true;

                }
            }            
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public int Execute(I2CDevice.I2CTransaction[] xActions, int timeout)
        {
            // With this lock only one thread at a time can run this code


            try
            {
                if (_isDiposed)
                    throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase Execute");

                int result = -1;
                // Synchronized locks only this instance, so this static lock is what stops two
                // instances from swapping the shared device's Config while another's transaction
                // runs.
                lock (_executelock)
                {
                    G400I2C.Config = Config;
                    result = G400I2C.Execute(xActions, timeout);
                }
                return result;
            }
            catch
            {
                EngrLogger.writeToColumns("Error in I2CPortBase.Execute");
                // Any exception, including the disposed check above, is logged and reported as -1,
                // which ADC2485 treats as a failed transaction.
                return -1;
            }
            
        }

        private void EnablePort()
        {
            _mb.EnableI2CPort(SlotNumber);
        }

        private void DisablePort()
        {
            _mb.DisableI2CPort(SlotNumber);
        }

        public void IsolatePort()
        {
            ChangeOtherPorts(false);
        }

        public void UnisolatePort()
        {
            ChangeOtherPorts(true);
        }

        private void ChangeOtherPorts(bool enable)
        {
            // Visits slots 1 to 6 and skips slots never constructed as well as this instance's own
            // slot. With slots 2 and 5 registered, isolating slot 2 disables only slot 5. Each
            // change is followed by a 20 ms pause.
            for (int i = 1; i <= 6; i++)
            {
                if ((_flPorts & (FlPorts)(1 << i)) == 0 || SlotNumber == i)
                    continue;

                if (enable)
                    _mb.EnableI2CPort(i);
                else
                    _mb.DisableI2CPort(i);

                Thread.Sleep(20);
            }
        }


        ~I2CPortBase()
        {
            Dispose(false);
        }
    }
}
