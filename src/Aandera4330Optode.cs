/*
 * Drives an optode over a NativeUART serial port, with its power switched through a MotherBoard
 * channel. Commands are fixed ASCII strings, and each one is copied into a shared 64-byte buffer
 * and written with exactly its own length. init opens and flushes the port, then runs
 * setProperties. powerUp switches channel power on and re-sends the same configuration. Replies
 * arrive through processMessage, the callback handed to the port. It rewrites tabs as commas, logs
 * the message, optionally matches it against an expected reply, and posts messages containing
 * "4330" to SciLogger while a science sample is wanted.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using System.IO.Ports;
using GHI.Utilities;


namespace HWModules
{
    public class Aandera4330Optode
    {
        private const string setPasskeyLow = "Set Passkey(1)\r\n";
        private const string setPasskeyHigh = "Set Passkey(1000)\r\n";
        private const string disableText = "Set Enable Text(no)\r\n";
        private const string enableText = "Set Enable Text(yes)\r\n";
        private const string disableAirSat = "Set Enable AirSaturation(no)\r\n";
        private const string disableRawdata = "Set Enable Rawdata(no)\r\n";
        private const string disableCommTimeout = "Set Comm TimeOut(Always On)\r\n";
        private const string disableSleep = "Set Enable Sleep(no)\r\n";
        private const string save = "Save\r\n";
        private const string doSampleCmd = "Do Sample\r\n";
        private const string doSampleHeader = "Sending Optode Do Sample";
        private const string getAllCmd = "get all\r\n";
       
        private NativeUART IOPort; 
        /// <summary>
        /// Each send clears this buffer, copies the command bytes in and writes only the command's
        /// length. The copy count is the string length, which equals the UTF-8 byte count because
        /// every command here is plain ASCII.
        /// </summary>
        private static byte[] txBytes = new byte[64];
        /// <summary>
        /// While this is true, processMessage looks in each incoming message for the first
        /// expectedResponseLength bytes of expectedResponse and sets gotResponse when it finds
        /// them.
        /// </summary>
        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        private static readonly StringBuilder getAllResponse = new StringBuilder("#\r"); 
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;

        private static StringBuilder sbTemp = new StringBuilder(128);

        private MotherBoard motherboard = MotherBoard.Instance;

        private static StringBuilder wakeUpCmd = new StringBuilder("\r");

        private static int msgLength = 0;

        public enum commands
        {
            none,
            getAll,
            doSample
        }

        public enum OptodeSampleFields
        {
            O2Conc, AirSat, TOpt, CalPhase, TCPhase, C1RPh, C2RPh, C1Amp, C2Amp, RawTemp
        }

        public Aandera4330Optode(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            // processMessage is registered as the port's callback, so each received record is
            // delivered there; the port itself is not opened here.
            IOPort = new NativeUART(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX,10);
        }

        /// <summary>
        /// Flushing both buffers after opening keeps earlier bytes from mixing with the replies to
        /// the setup commands that follow.
        /// </summary>
        public void init()
        {
            if (!IOPort.IsOpen) { IOPort.Open(); }
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            setProperties();
        }

        /// <summary>
        /// Sends five configuration commands in a fixed order, starting with the passkey. After
        /// each write it waits, 1000 ms for the first three and 250 ms for the last two, then
        /// drains the shared MessageQueue so that replies are handled before the next command goes
        /// out.
        /// </summary>
        private void setProperties()
        {
            #region Set Properties
            MessageQueue incomingMessageQueue = MessageQueue.Instance;
            EngrLogger.Comment("Optode: Set passkey high");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(setPasskeyHigh), txBytes, setPasskeyHigh.Length);
            IOPort.Write(txBytes, 0, setPasskeyHigh.Length);
            Thread.Sleep(1000);
            incomingMessageQueue.processQ();

            EngrLogger.Comment("Optode: Disable text");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(disableText), txBytes, disableText.Length);
            IOPort.Write(txBytes, 0, disableText.Length);
            Thread.Sleep(1000);
            incomingMessageQueue.processQ();

            EngrLogger.Comment("Optode: Disable air sat");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(disableAirSat), txBytes, disableAirSat.Length);
            IOPort.Write(txBytes, 0, disableAirSat.Length);
            Thread.Sleep(1000);
            incomingMessageQueue.processQ();

            EngrLogger.Comment("Optode: Disable comm timout");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(disableCommTimeout), txBytes, disableCommTimeout.Length);
            IOPort.Write(txBytes, 0, disableCommTimeout.Length);
            Thread.Sleep(250);
            incomingMessageQueue.processQ();

            EngrLogger.Comment("Optode: Disable sleep");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(disableSleep), txBytes, disableSleep.Length);
            IOPort.Write(txBytes, 0, disableSleep.Length);
            Thread.Sleep(250);
            incomingMessageQueue.processQ();
            #endregion
        }

        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up 4330 Optode");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            // Waits 1.5 s after channel power comes on before flushing and re-sending the
            // configuration. The port is not reopened here.
            Thread.Sleep(1500);
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            setProperties();
        }

        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down 4330 Optode");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
        }

        public void wakeUp()
        {
            EngrLogger.writeToColumns("Sending Optode Wakeup");
            Array.Clear(txBytes, 0, txBytes.Length);
            // The wake-up command is a single carriage return, so one byte is written.
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            IOPort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public void doSample()
        {
            EngrLogger.writeToColumns(doSampleHeader);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            IOPort.Write(txBytes, 0, doSampleCmd.Length);
        }

        public void getAll()
        {
            EngrLogger.writeToColumns("Sending Optode GetAll");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            IOPort.Write(txBytes, 0, getAllCmd.Length);
        }

        public void processMessage(QRecord qRecord)
        {
            // Tab bytes (0x09) are replaced in place by commas (0x2C), so the record's own array
            // changes, and both the log line and any posted sample carry comma-separated fields.
            for (int i = 0; i < qRecord.byteArray.Length; i++)
                if (qRecord.byteArray[i] == 0x09) qRecord.byteArray[i] = 0x2c;

            // When pressure is NaN the line is logged without the pressure column; otherwise the
            // current pressure goes into its own column.
            if (double.IsNaN(SV.Pressure))
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, OptodeHeader, EngrLogger.ColumnNums.TOpt, qRecord.byteArray);
            else
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, qRecord.timeStamp, EngrLogger.ColumnNums.state, qRecord.state, EngrLogger.ColumnNums.comment, OptodeHeader, EngrLogger.ColumnNums.pressure, SV.Pressure, EngrLogger.ColumnNums.TOpt, qRecord.byteArray);

            #region old message processing
            msgLength = qRecord.byteArray.Length;
                            
            // Slides the expected reply across the message and stops at the first full match. For
            // example, with expected "OK" (length 2) and message "xxOK\r" (length 5), i runs 0 to
            // 2 and matches at i = 2. A message no longer than the expected reply is never
            // checked.
            if (waitingForResponse)
            {
                if (msgLength > expectedResponseLength)
                {
                    for (int i = 0; i < msgLength - expectedResponseLength && !gotResponse; i++)
                    {
                        gotResponse = true;
                        for (int j = 0; j < expectedResponseLength; j++)
                        {
                            if (qRecord.byteArray[i + j] == expectedResponse[j]) { continue; }
                            gotResponse = false;
                            break;
                        }
                    }
                }
            }

#endregion
             
#region science automated stuff
            // Posting happens only while SciLogger reports the optode as sampling and not yet
            // posted. Other messages end here after being logged.
            if (!SciLogger.sampling(SciLogger.Instruments.Optode))
                return;
            if (SciLogger.posted(SciLogger.Instruments.Optode))
                return;

            // A message counts as a data line when "4330" appears within its first 8 bytes;
            // Contains gives -1 when it is absent.
            if (Arrays.Contains(qRecord.byteArray, 0, 8, dataHeader, 0, dataHeader.Length) > -1)
            {
                SciLogger.postSample(SciLogger.Instruments.Optode, qRecord.byteArray);

                #region Comment
                sbTemp.Clear();
                sbTemp.Append("Optode post: ");
                sbTemp.Append(Encoding.UTF8.GetChars(qRecord.byteArray));
                EngrLogger.writeToColumns(sbTemp);
                #endregion

            }
#endregion
        }

        private static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        /// <summary>
        /// UTF-8 bytes of "4330", the marker that processMessage searches for near the start of a
        /// data line.
        /// </summary>
        private static readonly byte[] dataHeader = Encoding.UTF8.GetBytes("4330");
    }
}
