/*
 * Parses CTD replies into pressure, temperature and salinity, keeps SV.Pressure current from every
 * valid reply, and posts one tab-separated sample per sample cycle. Commands go out through
 * sendCRLF, sendPTS and sendFastPressure. Replies return through processMessage once the message
 * queue dispatches them. Unlike the single-port singletons, each instance is built with its own
 * port settings.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Drives the CTD over a NativeUART. A reply of three comma-separated numbers (pressure,
    /// temperature, salinity) or of one (a fast pressure) is a sample; other lines are only logged.
    /// </summary>
    public class SBE41CTD
    {
        private static readonly byte[] crlfCmd = Encoding.UTF8.GetBytes("\r\n");
        private static readonly byte[] ptsCmd = Encoding.UTF8.GetBytes("PTS\r\n");
        private static readonly byte[] fastPressureCmd = Encoding.UTF8.GetBytes("FP\r\n");
        private static readonly StringBuilder CTDHeader = new StringBuilder("CTD Message");

        private readonly NativeUART IOPort;

        /// <summary>
        /// One parsed reply. After a fast-pressure reply, temperature and salinity stay NaN.
        /// </summary>
        public struct PTSRecord
        {
            public double pressure, temperature, salinity;
            public DateTime timeStamp;
        }

        public SBE41CTD(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            IOPort = new NativeUART(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, 10);
            // The buffers are emptied right after opening, so bytes received before construction
            // are not parsed as a reply.
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
        }

        public void sendCRLF() { IOPort.Write(crlfCmd, 0, crlfCmd.Length); }

        public void sendPTS() { IOPort.Write(ptsCmd, 0, ptsCmd.Length); }

        public void sendFastPressure() { IOPort.Write(fastPressureCmd, 0, fastPressureCmd.Length); }

        public void processMessage(QRecord qRecord)
        {
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, CTDHeader, EngrLogger.ColumnNums.pressure, qRecord.byteArray);

            string[] fields = Encoding.UTF8.GetString(qRecord.byteArray).Split(',');
            if (fields.Length != 1 && fields.Length != 3) return;
            // Starting from NaN lets a one-field reply leave temperature and salinity unset. Any
            // field that fails to parse ends the method before SV.Pressure changes.
            double[] values = { double.NaN, double.NaN, double.NaN };
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = fields[i].Trim();
                if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return;
            }

            PTSRecord ptsRecord = new PTSRecord();
            ptsRecord.pressure = values[0];
            ptsRecord.temperature = values[1];
            ptsRecord.salinity = values[2];
            ptsRecord.timeStamp = qRecord.timeStamp;
            // The shared pressure is updated for every valid reply, even when no CTD sample is
            // wanted.
            SV.Pressure = ptsRecord.pressure;

            if (!SciLogger.sampling(SciLogger.Instruments.Ctd) || SciLogger.posted(SciLogger.Instruments.Ctd))
                return;
            SciLogger.setCTDValues(ptsRecord);
            // For example, " 1.50, 12.3456, 34.5678" posts "1.50\t12.3456\t34.5678", while "1.50"
            // posts "1.50\tNaN\tNaN".
            SciLogger.postSample(SciLogger.Instruments.Ctd, Encoding.UTF8.GetBytes(fields[0] + "\t" + (fields.Length == 3 ? fields[1] + "\t" + fields[2] : "NaN\tNaN")));
        }
    }
}
