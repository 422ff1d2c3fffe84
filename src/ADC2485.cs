/*
 * Reads one 32-bit sample from an I2C analog-to-digital converter on a motherboard slot, using the
 * shared bus access that I2CPortBase provides. readValue queues a one-byte write of 0x04 and a
 * four-byte read, then runs both as one transaction. It checks the first byte received and
 * reverses the byte order before converting to an int. Every failure path logs a comment and
 * returns int.MaxValue, so that value stands for "no reading".
 */
namespace HWModules
{ 
    using System.Threading;
    using Microsoft.SPOT;
    using Microsoft.SPOT.Hardware;
    using GHI.Utilities;

    public class ADC2485 : I2CPortBase
    {
        /// <summary>
        /// These transaction and byte buffers are static, so every ADC2485 instance shares them,
        /// and sampleBytes keeps the last read's bytes between calls.
        /// </summary>
        private static Microsoft.SPOT.Hardware.I2CDevice.I2CTransaction[] xActions2485 = new Microsoft.SPOT.Hardware.I2CDevice.I2CTransaction[2];
        private static byte[] sampleBytes = new byte[4];
        private static byte[] convertBytes = new byte[4];
        private static byte[] mode0 = new byte[] { 0x00 };
        private static byte[] mode4 = new byte[] { 0x04 };
        private static int xActionReturn = 0;
        private static int value = int.MaxValue;

        public ADC2485(Microsoft.SPOT.Hardware.I2CDevice.Configuration config, int slotNumber)
            : base(config, slotNumber)
        {

        }

        public int readValue()
        {
            try
            {
                xActions2485[0] = CreateWriteTransaction(mode4);
                xActions2485[1] = CreateReadTransaction(sampleBytes);

                // The code waits 200 ms before each transaction, so every readValue call takes at
                // least that long.
                Thread.Sleep(200);

                // A return of zero means no bytes were transferred, and -1 that the transaction threw.
                xActionReturn = Execute(xActions2485, 1000);
                if (xActionReturn <= 0)
                {
                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.comment, "Error executing 2485 Transaction = " + xActionReturn.ToString());
                    return int.MaxValue;
                }

                // Only a first byte from 0x40 through 0xBF is accepted. For example, 0x3F or 0xC0
                // is rejected and int.MaxValue is returned.
                if (sampleBytes[0] >= 0xC0 || sampleBytes[0] < 0x40)
                {
                    EngrLogger.writeToColumns(EngrLogger.ColumnNums.comment, "2485 Sample out of range");
                    return int.MaxValue;
                }

                // Reversing puts the first byte received last, so received bytes 0x40 0x12 0x34
                // 0x56 reach ExtractInt32 as 0x56 0x34 0x12 0x40.
                convertBytes[0] = sampleBytes[3];
                convertBytes[1] = sampleBytes[2];
                convertBytes[2] = sampleBytes[1];
                convertBytes[3] = sampleBytes[0];

                value = Arrays.ExtractInt32(convertBytes, 0);
                return value;

                 
            }
            catch 
            {
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.comment, "Error in ADC2485.readValue Method");
                return int.MaxValue;
            }
        }

    } // End ADC2485 Class

}
