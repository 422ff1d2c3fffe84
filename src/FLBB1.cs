/*
 * Owns the FLBB serial link as a lazily created singleton. The constructor opens COM3 and
 * registers processMessage as the handler the message queue calls with each received line. Every
 * line goes to the engineering log. A line becomes the cycle's Flbb sample only if it yields a
 * field 6, an Flbb sample is wanted and none has been posted yet.
 */
using System;
using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The FLBB on COM3 at 9600 baud, 8N1. A data line is date, time, 695, fluorescence counts,
    /// 700, backscatter counts and thermistor counts.
    /// </summary>
    public sealed class FLBB1
    {
        private static FLBB1 instance;
        private static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");
        private static readonly StringBuilder FLBBHeader = new StringBuilder("FLBB Message");
        private readonly NativeUART IOPort;
        private byte[] field = new byte[16];

        private FLBB1()
        {
            IOPort = new NativeUART("FLBB1", processMessage, "COM3", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 0, 10);
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
        }

        public static FLBB1 Instance
        {
            get { return instance ?? (instance = new FLBB1()); }
        }

        public void sendRunCmd() { IOPort.Write(runCmd, 0, runCmd.Length); }

        public void processMessage(QRecord qRecord)
        {
            // Tabs become commas, so a tab-separated data line can be split on commas below and is
            // logged and posted comma-separated.
            for (int i = 0; i < qRecord.byteArray.Length; i++)
                if (qRecord.byteArray[i] == 0x09) qRecord.byteArray[i] = 0x2c;
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, FLBBHeader, EngrLogger.ColumnNums.TOpt, qRecord.byteArray);

            if (!SciLogger.sampling(SciLogger.Instruments.Flbb) || SciLogger.posted(SciLogger.Instruments.Flbb))
                return;
            // The thermistor counts are field 6, the last.
            if (Utils.getField(qRecord.byteArray, 0x2c, 6, ref field) == 0)
                return;
            byte[] line = qRecord.byteArray;
            // A trailing carriage return is dropped before posting, so "…,550\r" is posted as
            // "…,550".
            if (line[line.Length - 1] == 0x0D) Array.Resize(ref line, line.Length - 1);
            SciLogger.postSample(SciLogger.Instruments.Flbb, line);
        }

    }
}
