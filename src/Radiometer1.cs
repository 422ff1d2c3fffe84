/*
 * Owns the radiometer serial link as a lazily created singleton on COM4. sendPollSample asks for a
 * reading, and the reply comes back through processMessage when the message queue dispatches it.
 * Every reply is written to the engineering log. A reply becomes the cycle's sample only when a
 * Radiometer sample is wanted and none has been posted yet.
 */
using System;
using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The radiometer on COM4 at 9600 baud, 8N1. Its reply is a header and channels 1 to 4,
    /// comma-separated.
    /// </summary>
    public sealed class Radiometer1
    {
        private static Radiometer1 instance;
        private static readonly byte[] pollSampleCmd = Encoding.UTF8.GetBytes("S\r\n");
        private static readonly StringBuilder RadiometerHeader = new StringBuilder("Radiometer Message");
        private readonly NativeUART IOPort;
        private byte[] field = new byte[16];

        private Radiometer1()
        {
            IOPort = new NativeUART("RADIOMETER1", processMessage, "COM4", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 0, 10);
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
        }

        public static Radiometer1 Instance
        {
            get { return instance ?? (instance = new Radiometer1()); }
        }

        public void sendPollSample() { IOPort.Write(pollSampleCmd, 0, pollSampleCmd.Length); }

        public void processMessage(QRecord qRecord)
        {
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, RadiometerHeader, EngrLogger.ColumnNums.TOpt, qRecord.byteArray);

            if (!SciLogger.sampling(SciLogger.Instruments.Radiometer) || SciLogger.posted(SciLogger.Instruments.Radiometer))
                return;
            // A reply without field 4 (channel 4, counting the header as field 0) is logged but
            // never posted.
            if (Utils.getField(qRecord.byteArray, 0x2c, 4, ref field) == 0)
                return;
            byte[] line = qRecord.byteArray;
            // Only a trailing carriage return is removed. The posted bytes otherwise keep the
            // reply's commas.
            if (line[line.Length - 1] == 0x0D) Array.Resize(ref line, line.Length - 1);
            SciLogger.postSample(SciLogger.Instruments.Radiometer, line);
        }
    }
}
