/*
 * Drives a serial-attached sampling controller. Public methods build short ASCII commands in one
 * shared output buffer and write them to a NativeUART. ProcessMessage classifies each incoming
 * record by its leading bytes and by the command name echoed from byte 4. A set-style command is
 * confirmed by comparing the echoed values with what was sent, and a matching echo makes
 * WaitForResponse send ACK back before it reports completion. The Sequence methods are polled
 * state machines that return 0 while pending, 1 on completion and -1 on failure; each step goes
 * through WaitForResponse, which sends its command once and then waits until the LastCommand
 * setter sees the expected reply or the timeout passes. All sequencers share one wait state, one
 * expected-reply field and one attempt counter, so one sequence must run to its end, or be reset,
 * before another is polled.
 */
using System;
using System.Threading;
using SWModules;
using GHI.Usb.Host;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using GHI.Hardware;

namespace HWModules {
    /// <summary>
    /// The CTD fields are static and so are shared by every instance, while the command buffer,
    /// parse buffers and wait state belong to one instance and are touched both by the receive
    /// callback and by the polling calls.
    /// </summary>
    public class MSC {
        /// <summary>
        /// Names the command a reply refers to: GetResponseCmd derives it from the echoed name, and
        /// the same values are stored in _expectedResponse so the LastCommand setter can match a
        /// reply to the pending request. NoCmd stands for a reply with no command name, whose byte
        /// 3 is a carriage return; SendLastData, Eof and IsusDuraConfig are also assigned directly
        /// by ProcessMessage from the record type.
        /// </summary>
        private enum ResponseCmd {
            IsusDuraConfig, ErrorCounter, PowerCounter, SampleCounter, TimeOfLastSample, MscSensorConfig, TakeSample,
            TakeSampleDat, TakeSampleCmd, SendLast, SendLastData, Sleep, Off, Init, Rtc, Ctd, Fit, Spectra, Bake, SendError,
            Mode, Unknown,Eof,NoCmd
        }

        /// <summary>
        /// GetResponseCode picks one of these from the first bytes of a record; Ack and Nak records
        /// carry an echoed command, while Sample, Error, Config and Eof records are recognised by
        /// their prefix alone.
        /// </summary>
        private enum ResponseCode {
            Ack, Nak, Eof, Error, Sample, Config, Unknown,
        }

        /// <summary>
        /// The numeric value (0, 1 or 2) is what SendMode puts on the wire and what ProcessMode
        /// compares with the echoed field, so reordering these members changes what is sent.
        /// </summary>
        public enum SampleMode {
            NoSensor, ISUS, DuraFET
        }

        /// <summary>
        /// Values start at 1 and are filled by casting the parsed echo in
        /// ProcessMscSensorConfiguration; a number outside 1 to 4 still casts, giving an unnamed
        /// enum value.
        /// </summary>
        public enum SensorConfig {
            NoSensors = 1, IsusOnly = 2, DuraFetOnly = 3, IsusAndDuraFet = 4,
        }

        /// <summary>
        /// Single-byte commands are written alone by WriteBytes, with no name or separator after
        /// them.
        /// </summary>
        private const byte CmdWake = (byte) 'W';
        private const byte CmdIsusDuraConfig = (byte) 'C';
        private const byte CmdError = (byte) 'E';
        private const byte CmdPower = (byte) 'P';
        private const byte CmdSample = (byte) 'S';
        private const byte CmdTime = (byte) 'T';
        private const byte CmdMscConfig = (byte) 'Q';
        /// <summary>
        /// Largest absolute difference ProcessCtd accepts between a CTD value sent and its echo;
        /// values go out with four decimals and may come back rounded, e.g. a sent depth of
        /// 101.2346 echoed as 101.2 differs by 0.0346 and passes, while an echo of 101.4 differs by
        /// 0.1654 and fails.
        /// </summary>
        private const double Tolerance = 0.1;
        /// <summary>
        /// Number of timed-out Wake attempts CheckStateAndTryAgain allows before a sequence fails;
        /// each sequencer resets _remainingAttempts to this at its first step.
        /// </summary>
        private const short MaxAttempts = 10;
        /// <summary>
        /// SendAck writes all four bytes, so the outgoing ACK ends with a line feed (10), while
        /// GetResponseCode compares only the first three bytes, so an incoming ACK matches whatever
        /// follows it.
        /// </summary>
        private static readonly byte[] RespAck = {(byte) 'A', (byte) 'C', (byte) 'K', (byte) 10};
        private static readonly byte[] RespNak = {(byte) 'N', (byte) 'A', (byte) 'K'};
        private static readonly byte[] RespCmd = {(byte) 'C', (byte) 'M', (byte) 'D'};
        private static readonly byte[] RespDat = {(byte) 'D', (byte) 'A', (byte) 'T'};
        private static readonly byte[] RespE = {(byte) 'E'};
        /// <summary>
        /// Records beginning with these two characters are data records and are routed to
        /// ProcessSendLastData.
        /// </summary>
        private static readonly byte[] RespSamp = {(byte) '0', (byte) 'x'};
        private static readonly byte[] RespEof = {(byte) 'E', (byte) 'O', (byte) 'F'};
        /// <summary>
        /// A record starting with 'H' is taken as the sensor-configuration reply and completes a
        /// ReqSensorConfig wait.
        /// </summary>
        private static readonly byte[] RespCfg = {(byte) 'H'};

        /// <summary>
        /// The multi-byte names are both sent as the start of a command and matched at byte 4 of
        /// ACK/NAK replies by GetResponseCmd; because SL is a prefix of SLP, GetResponseCmd has to
        /// test SLP before SL.
        /// </summary>
        private static readonly byte[] CmdTakeSample = {(byte) 'T', (byte) 'S'};
        private static readonly byte[] CmdSendLast = {(byte) 'S', (byte) 'L'};
        private static readonly byte[] CmdRtc = {(byte) 'R', (byte) 'T', (byte) 'C'};
        private static readonly byte[] CmdSleep = {(byte) 'S', (byte) 'L', (byte) 'P'};
        private static readonly byte[] CmdCtd = {(byte) 'C', (byte) 'T', (byte) 'D'};
        private static readonly byte[] CmdFit = {(byte) 'F', (byte) 'I', (byte) 'T'};
        private static readonly byte[] CmdBake = {(byte) 'B', (byte) 'A', (byte) 'K', (byte) 'E'};
        private static readonly byte[] CmdSendError = {(byte) 'S', (byte) 'E'};
        private static readonly byte[] CmdMode = {(byte) 'M', (byte) 'O', (byte) 'D', (byte) 'E'};
        private static readonly byte[] CmdSpectra = {(byte) 'S', (byte) 'P', (byte) 'E', (byte) 'C', (byte) 'T', (byte) 'R', (byte) 'A'};
        private static readonly byte[] CmdOff = {(byte) 'O', (byte) 'F', (byte) 'F'};
        private static readonly byte[] CmdInit = {(byte) 'I', (byte) 'N', (byte) 'I', (byte) 'T'};
        private static readonly byte[] CR = {(byte) '\n'};

        private static int _msAckSleep = 1000;

        /// <summary>
        /// Opened in the constructor and closed by the finalizer; every write goes through
        /// WriteOutBuffer.
        /// </summary>
        private readonly NativeUART _port;


        /// <summary>
        /// Scratch builder shared by UtfString and the log-message code; UtfString clears it, so it
        /// must not be called while a message is being assembled in it.
        /// </summary>
        private readonly StringBuilder _sbTemp;

        /// <summary>
        /// Gap required after an ACK before the next command may go out; zero lets the next step
        /// send at once.
        /// </summary>
        private readonly TimeSpan _cmdWaitSpanPostAck = new TimeSpan(0, 0, 0, 0, 0);
        /// <summary>
        /// Normal minimum gap between the start of one command and the next, enforced by
        /// NeedToWait; e.g. if the previous wait began 100 ms ago, WaitForResponse returns Busy for
        /// about another 150 ms before sending.
        /// </summary>
        private readonly TimeSpan _cmdWaitSpanReg = new TimeSpan(0, 0, 0, 0, 250);
        /// <summary>
        /// Delay before answering a confirmed echo with ACK, measured from the reply record's
        /// timestamp; at zero the ACK goes out on the first poll at which any time has passed.
        /// </summary>
        private readonly TimeSpan _wfaTimeout = new TimeSpan(0, 0, 0, 0, 0);
        /// <summary>
        /// Settling pause in SequenceInitializeProfile: steps 5 and 9 wait until this long has
        /// passed since the last completed step.
        /// </summary>
        private readonly TimeSpan _wfCfgTimeout = new TimeSpan(0, 0, 0, 5, 0);
        /// <summary>
        /// Reply timeout for the slow steps: setting the clock, sending CTD, fit or spectra values,
        /// reading the sensor configuration and taking a sample.
        /// </summary>
        private readonly TimeSpan _wfLongTimeout = new TimeSpan(0, 0, 0, 60, 0);
        /// <summary>
        /// Reply timeout for Wake, mode changes and error-message requests.
        /// </summary>
        private readonly TimeSpan _wfrTimeout = new TimeSpan(0, 0, 0, 3, 0);

        private readonly string msgHeader = "[MSC] ";

        private short _bakeDuration;
        /// <summary>
        /// Which gap NeedToWait applies: the regular gap after a command has been sent, or the
        /// post-ACK gap after an ACK.
        /// </summary>
        private TimeSpan _cmdWaitSpan;
        /// <summary>
        /// Staged CTD values written by SetCTDValues; they are not sent directly but are copied
        /// into the _lastSent fields when a CTD sequence starts.
        /// </summary>
        private static float _ctdDepth;
        private static uint _ctdPosixTime;
        private static float _ctdSalinity;
        private static float _ctdTemperature;
        /// <summary>
        /// Snapshot that SendCTD actually sends and that ProcessCtd checks the echo against, so a
        /// call to SetCTDValues during a sequence changes neither the message nor the check.
        /// </summary>
        private static float _lastSentCtdDepth;
        private static uint _lastSentCtdPosixTime;
        private static float _lastSentCtdSalinity;
        private static float _lastSentCtdTemperature;
        /// <summary>
        /// Sequencer step counters: -1 means idle, and the next call of the matching Sequence
        /// method starts from step 0.
        /// </summary>
        private short _dlSequence = -1;
        private uint _errorCount;
        private uint _errorLastTime;
        private short _errorMessages;
        /// <summary>
        /// Text bytes of the field being appended, set by AddField and consumed by CopyField.
        /// </summary>
        private byte[] _field;
        private short _fitWlBegin;
        private short _fitWlEnd;
        private short _fitSequence = -1;
        private short _ctdSequence= -1;
        private short _spectraSequence = -1;
        /// <summary>
        /// Backing field for LastCommand; assign through the property so that completion of a
        /// pending wait is detected.
        /// </summary>
        private ResponseCmd _lastCommand;
        /// <summary>
        /// Type of the most recent record; the sequencers read it after a wait ends (Ack versus Nak
        /// in CheckGoodSampleState, Eof in SequenceDownloadErrors), and a timeout resets it to
        /// Unknown.
        /// </summary>
        private ResponseCode _lastResponse;
        /// <summary>
        /// Set when ProcessResponse confirms an echoed set-command; WaitForResponse sends the ACK
        /// and clears this flag before it reports Done.
        /// </summary>
        private bool _needToSendAck;
        /// <summary>
        /// Command buffer of 128 bytes, with _outLength counting the bytes to send; the Add methods
        /// index it directly, so building more than 128 bytes throws.
        /// </summary>
        private byte[] _outBytes;
        private int _outLength;
        /// <summary>
        /// Receives fields of data records in ProcessSendLastData; its contents are passed on to
        /// SciLogger.
        /// </summary>
        private byte[] _fieldBytes;
        private uint _powerCycleCount;
        private uint _powerLastResetTime;
        private uint _powerResetCount;
        private uint _rtcPosixTime;
        private uint _sampleCount;
        private uint _sampleLastTime;
        /// <summary>
        /// Step of the combined CTD, ISUS and DuraFET run; -1 means it is not armed.
        /// </summary>
        private int _pHandNO3Sequence = -1;
        private SensorConfig _sensorConfig;
        private short _spectraWlBegin;
        private short _spectraWlEnd;
        /// <summary>
        /// Parsed from the reply to ReqSampleTime.
        /// </summary>
        private double _timeOfLastCollectionSecs;
        /// <summary>
        /// Scratch buffer that Utils.getField fills when ACK/NAK fields are parsed; UtfString
        /// converts the whole array, not only the field's length.
        /// </summary>
        private byte[] _parseBuff = new byte[128];
        /// <summary>
        /// 44 is the ASCII comma, the field separator of data records.
        /// </summary>
        private static readonly byte comma = 44;

        /// <summary>
        /// These two counters start at 0 rather than -1, and their sequencers treat that the same
        /// as idle: the first call begins at step 0.
        /// </summary>
        private short _sampleSequence;
        private short _initSequence;
        /// <summary>
        /// Attempt counter shared by all sequencers; each one resets it at its own first step.
        /// </summary>
        private short _remainingAttempts;
        /// <summary>
        /// Set by CheckStateAndAdvance whenever a step completes; SequenceInitializeProfile
        /// measures its settling pauses from it.
        /// </summary>
        private DateTime _timeLastSeqSuccess;
        /// <summary>
        /// State of the single pending request: Undetermined (nothing pending), Busy (sent,
        /// waiting) or Done (expected reply seen); Done is set from the receive path by the
        /// LastCommand setter.
        /// </summary>
        private WfrState _wfrState = WfrState.Undetermined;
        /// <summary>
        /// Reply that ends the current wait; each send method sets it right after writing its
        /// command.
        /// </summary>
        private ResponseCmd _expectedResponse;
        /// <summary>
        /// Start of the current wait, used for both the timeout and the minimum gap; it moves to
        /// the reply's timestamp when an ACK is owed and to the ACK's time once that is sent.
        /// </summary>
        private DateTime _wfrStartTime;
        private MotherBoard motherboard = MotherBoard.Instance;

        /// <summary>
        /// Signature of the parameterless send methods handed to WaitForResponse, which calls one
        /// of them at most once per wait.
        /// </summary>
        public delegate void SendCommand();
        
        /// <summary>
        /// Opens the port and drops any bytes already buffered so stale traffic is not parsed as
        /// replies; the command and field buffers are allocated once here and reused for every
        /// message.
        /// </summary>
        public MSC(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout,
            bool useSTX, byte inSTX) {
            // Incoming records are delivered to ProcessMessage by MessageQueue.processQ, on the polling thread.
            _port = new NativeUART(id, ProcessMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, inSTX, 10);
            _port.Open();
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
            _outBytes = new byte[128];
            _outLength = 0;
            _fieldBytes = new byte[128];
            _sbTemp = new StringBuilder();
            _cmdWaitSpan = _cmdWaitSpanReg;
        }

        /// <summary>
        /// The setter is the completion signal: while a wait is Busy, assigning the value held in
        /// _expectedResponse moves it to Done. ProcessMessage assigns it before ProcessResponse
        /// validates anything, so a NAK or a mismatched echo naming the expected command also ends
        /// the wait as Done, only without an owed ACK. Example: Wake expects NoCmd, and a reply
        /// whose byte 3 is a carriage return sets NoCmd here.
        /// </summary>
        private ResponseCmd LastCommand {
            get { return _lastCommand; }
            set {
                _lastCommand = value;
                if((_wfrState == WfrState.Busy) && (value == _expectedResponse)) { _wfrState = WfrState.Done; }
            }
        }


        /// <summary>
        /// Mode sent by SendMode and checked by ProcessMode; the sequencers assign it just before
        /// they call SendMode.
        /// </summary>
        public SampleMode CurrentMode {get; set; }

      
        /// <summary>
        /// Sends the four-byte ACK, line feed included, through the shared buffer, so it overwrites
        /// any command built there.
        /// </summary>
        private void SendAck() {
            CopyCommand(RespAck);
            WriteOutBuffer();
        }

        #region Transform Data

        /// <summary>
        /// Synchronized serializes logging and writing on this instance; filling _outBytes
        /// beforehand happens outside that lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WriteOutBuffer() {
            // Logs the whole 128-byte buffer rather than just _outLength bytes, and logs even when
            // the port is closed.
            EngrLogger.writeToColumns("[MSC] TX: " + UtfString(_outBytes));
            if (_port.IsOpen) {
                _port.Write(_outBytes, 0, _outLength);
            }
        }

        /// <summary>
        /// Closes the port if it is still open when the object is finalized.
        /// </summary>
        ~MSC() {
            if (_port.IsOpen) _port.Close();
        }

        #endregion

        #region ProcessMessage

        /// <summary>
        /// Tests run in order and the first match wins: EOF is checked before the one-byte E test,
        /// otherwise 'EOF' would be classified as an error record.
        /// </summary>
        private ResponseCode GetResponseCode(byte[] inBytes) {
            if (Utils.CompareArray(inBytes, 0, RespAck, 0, 3)) return ResponseCode.Ack;
            if (Utils.CompareArray(inBytes, 0, RespNak, 0, 3)) return ResponseCode.Nak;
            if (Utils.CompareArray(inBytes, 0, RespEof, 0, 3)) return ResponseCode.Eof;
            if (Utils.CompareArray(inBytes, 0, RespE, 0, 1)) return ResponseCode.Error;
            if (Utils.CompareArray(inBytes, 0, RespSamp, 0, RespSamp.Length)) return ResponseCode.Sample;
            if (Utils.CompareArray(inBytes, 0, RespCfg, 0, 1)) return ResponseCode.Config;
            return ResponseCode.Unknown;
        }

        /// <summary>
        /// Reply layout is a three-byte code, a separator at byte 3, then the command name from
        /// byte 4; e.g. 'ACK,TS,DAT' has TS at bytes 4 and 5 and DAT at bytes 7 to 9. Multi-byte
        /// names are tested before the one-letter codes because S, T and C begin some of them: SLP
        /// would otherwise read as SampleCounter and CTD as IsusDuraConfig. Bytes 3 and 4 are read
        /// unconditionally, so a shorter record throws IndexOutOfRangeException.
        /// </summary>
        private ResponseCmd GetResponseCmd(byte[] inBytes) {
			if(inBytes[3] == (byte)'\r') return ResponseCmd.NoCmd;
            if (Utils.CompareArray(inBytes, 4, CmdSpectra, 0, CmdSpectra.Length)) return ResponseCmd.Spectra;
            if (Utils.CompareArray(inBytes, 4, CmdMode, 0, CmdMode.Length)) return ResponseCmd.Mode;
            if (Utils.CompareArray(inBytes, 4, CmdBake, 0, CmdBake.Length)) return ResponseCmd.Bake;
            if (Utils.CompareArray(inBytes, 4, CmdFit, 0, CmdFit.Length)) return ResponseCmd.Fit;
            if (Utils.CompareArray(inBytes, 4, CmdCtd, 0, CmdCtd.Length)) return ResponseCmd.Ctd;
            if (Utils.CompareArray(inBytes, 4, CmdRtc, 0, CmdRtc.Length)) return ResponseCmd.Rtc;
            if (Utils.CompareArray(inBytes, 4, CmdInit, 0, CmdInit.Length)) return ResponseCmd.Init;
            if (Utils.CompareArray(inBytes, 4, CmdOff, 0, CmdOff.Length)) return ResponseCmd.Off;
            if (Utils.CompareArray(inBytes, 4, CmdSleep, 0, CmdSleep.Length)) return ResponseCmd.Sleep;
            if (Utils.CompareArray(inBytes, 4, CmdSendLast, 0, CmdSendLast.Length)) return ResponseCmd.SendLast;
            if (Utils.CompareArray(inBytes, 4, CmdSendError, 0, CmdSendError.Length)) return ResponseCmd.SendError;
            if (Utils.CompareArray(inBytes, 4, CmdTakeSample, 0, CmdTakeSample.Length)) {
                if (Utils.CompareArray(inBytes, 7, RespCmd, 0, 3)) return ResponseCmd.TakeSampleCmd;
                if (Utils.CompareArray(inBytes, 7, RespDat, 0, 3)) return ResponseCmd.TakeSampleDat;
                return ResponseCmd.TakeSample;
            }
            if (inBytes[4] == (byte) 'Q') return ResponseCmd.MscSensorConfig;
            if (inBytes[4] == (byte) 'T') return ResponseCmd.TimeOfLastSample;
            if (inBytes[4] == (byte) 'S') return ResponseCmd.SampleCounter;
            if (inBytes[4] == (byte) 'P') return ResponseCmd.PowerCounter;
            if (inBytes[4] == (byte) 'E') return ResponseCmd.ErrorCounter;
            if (inBytes[4] == (byte) 'C') return ResponseCmd.IsusDuraConfig;
            return ResponseCmd.Unknown;
        }

        /// <summary>
        /// Runs for every received record. It sets _lastResponse, maps the record to a ResponseCmd
        /// through LastCommand, which may complete the pending wait, and lets ProcessResponse
        /// validate ACK/NAK echoes. A validated echo marks an ACK as owed and dates the wait from
        /// the record's timestamp, so the ACK delay counts from the record's arrival.
        /// </summary>
        protected void ProcessMessage(QRecord record) {
            _lastResponse = GetResponseCode(record.byteArray);
			EngrLogger.writeToColumns("[MSC] RX: " + UtfString(record.byteArray));

            switch (_lastResponse) {
                // Unrecognised records are logged above and otherwise ignored; they do not end a
                // wait.
                case ResponseCode.Unknown: {
                    break;
                }
                case ResponseCode.Ack:
                case ResponseCode.Nak: {
                    LastCommand = GetResponseCmd(record.byteArray);
                    // A bare reply has no fields to validate; setting LastCommand is all it needs,
                    // and that is how a Wake wait completes.
                    if(LastCommand == ResponseCmd.NoCmd) {break;}
                    // An unknown command name returns early, leaving any pending wait untouched.
                    if (LastCommand == ResponseCmd.Unknown) return;
                    // Only Rtc, Ctd, Fit, Spectra, Bake and Mode can return true here, so only
                    // those set-commands are answered with ACK.
                    if (ProcessResponse(record.byteArray, _lastResponse, LastCommand)) {
                        _needToSendAck = true;
                        _wfrStartTime = record.timeStamp;
                    }
                    break;
                }
                case ResponseCode.Sample: {
                    // A data record completes a ReqLastRecord wait, which expects SendLastData;
                    // the result of posting plays no part in acknowledgement.
                    LastCommand = ResponseCmd.SendLastData;
                    ProcessResponse(record.byteArray, _lastResponse, LastCommand);
                    break;
                }
                case ResponseCode.Error: {
                    // An E record completes a ReqErrorMessage wait and is written to the
                    // engineering log.
                    LastCommand = ResponseCmd.SendError;
                    ProcessErrorRecord(record.byteArray, _lastResponse);
                    break;
                }
                case ResponseCode.Config: {
                    // An H record counts as the sensor-configuration reply and completes a
                    // ReqSensorConfig wait.
                    LastCommand = ResponseCmd.IsusDuraConfig;
                    break;
                }
				case ResponseCode.Eof: {
					// No send method expects Eof, so this only records the code;
					// SequenceDownloadErrors checks _lastResponse for it.
					LastCommand = ResponseCmd.Eof;
					break;
				}
            }
        }

        /// <summary>
        /// Dispatches on the echoed command to a validator; true means the echo matched the stored
        /// request and an ACK is owed. Commands without a case here, such as NoCmd, Sleep, Off,
        /// Init and TakeSampleCmd, yield false.
        /// </summary>
        private bool ProcessResponse(byte[] bytes, ResponseCode code, ResponseCmd command) {
            switch (command) {
                case ResponseCmd.ErrorCounter: {
                    return ProcessErrorCounterResponse(bytes, code);
                }
                case ResponseCmd.PowerCounter: {
                    return ProcessPowerCounterResponse(bytes, code);
                }
                case ResponseCmd.SampleCounter: {
                    return ProcessSampleCounterResponse(bytes, code);
                }
                case ResponseCmd.TimeOfLastSample: {
                    return ProcessTimeOfLastSampleCollection(bytes, code);
                }
                case ResponseCmd.MscSensorConfig: {
                    return ProcessMscSensorConfiguration(bytes, code);
                }
                case ResponseCmd.TakeSample: {
                    return ProcessTakeSample(bytes, code);
                }
                case ResponseCmd.TakeSampleDat: {
                    return ProcessTakeSampleDat(bytes, code);
                }
                case ResponseCmd.SendLast: {
                    return ProcessSendLast(bytes, code);
                }
                case ResponseCmd.SendLastData: {
                    return ProcessSendLastData(bytes, code);
                }
                case ResponseCmd.Rtc: {
                    return ProcessRtc(bytes, code);
                }
                case ResponseCmd.Ctd: {
                    return ProcessCtd(bytes, code);
                }
                case ResponseCmd.Fit: {
                    return ProcessFit(bytes, code);
                }
                case ResponseCmd.Spectra: {
                    return ProcessSpectra(bytes, code);
                }
                case ResponseCmd.Bake: {
                    return ProcessBake(bytes, code);
                }
                case ResponseCmd.SendError: {
                    return ProcessSendError(bytes, code);
                }
                case ResponseCmd.Mode: {
                    return ProcessMode(bytes, code);
                }
                default: {
                    return false;
                }
            }
        }

        /// <summary>
        /// The DAT echo of TS means the sample is ready, so the last record is requested straight
        /// away from the receive path. ProcessMessage has already completed the TakeSample wait by
        /// this point, so the new _expectedResponse that ReqLastRecord sets does not affect that
        /// wait.
        /// </summary>
        private bool ProcessTakeSampleDat(byte[] p, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    ReqLastRecord();
                    return false;
                }
                case ResponseCode.Nak: {
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Field 1 of the comma-separated record names the source: a field beginning 'pH' has its
        /// value taken from field 14 and posted as a Ph sample, and one beginning 'A' has it taken
        /// from field 20 and posted as NO3. A missing field 1 or value field returns false, and the
        /// caller ignores the result.
        /// </summary>
        private bool ProcessSendLastData(byte[] bytes, ResponseCode code) {
            EngrLogger.writeToColumns("[MSC] Data: " + UtfString(bytes));
            if (Utils.getField(bytes, comma, 1, ref _fieldBytes) == 0) return false;
            // Determine which instrumemnt returned the sample
            if (_fieldBytes[0] == 'p' && _fieldBytes[1] == 'H') { 
                if (Utils.getField(bytes, comma, 14, ref _fieldBytes) != 0) {
                    SciLogger.postSample(SciLogger.Instruments.Ph, _fieldBytes);
                    _sbTemp.Clear();
                    _sbTemp.Append("[MSC] Post: ");
                    _sbTemp.Append(Encoding.UTF8.GetChars(_fieldBytes));
                    EngrLogger.writeToColumns(_sbTemp);
                    return true;
                }
                return false;
            }
            if (_fieldBytes[0] == 'A') { 
                if (Utils.getField(bytes, comma, 20, ref _fieldBytes) != 0) {
                    SciLogger.postSample(SciLogger.Instruments.NO3, _fieldBytes);
                    _sbTemp.Clear();
                    _sbTemp.Append("[MSC] POST: ");
                    _sbTemp.Append(Encoding.UTF8.GetChars(_fieldBytes));
                    EngrLogger.writeToColumns(_sbTemp);
                    return true;
                }
                return false;
            }
            EngrLogger.writeToColumns("[MSC] ERROR: Unknown data message received.");
            return false;
        }

        /// <summary>
        /// Byte 9 is the first byte after 'ACK,MODE,', so a '?' there marks a query echo rather
        /// than a confirmation. Otherwise field 2 must parse to the number of CurrentMode; e.g.
        /// after SendMode with DuraFET has sent 'MODE,2', the echo must carry 2 in that field.
        /// </summary>
        private bool ProcessMode(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    // Ignore commands sent from POISED.
                    if (bytes[9] == (byte) '?') return false;

                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (!((uint) CurrentMode == uint.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    return true;
                }
                // On NAK, field 2 is written to the engineering log and no ACK is owed; the other
                // validators handle NAK the same way.
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Every path returns false, so an ACK or NAK reply to SE never leads to an ACK being sent.
        /// </summary>
        private bool ProcessSendError(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0)
                        if (!(_errorMessages == Int16.Parse(UtfString(_parseBuff)))) return false;
                    return false;
                }
                case ResponseCode.Nak: {
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// The echoed duration has to equal _bakeDuration, the value Bake sent; a missing field or
        /// any difference leaves no ACK owed.
        /// </summary>
        private bool ProcessBake(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (!(_bakeDuration == Int16.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    return true;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Byte 12 follows 'ACK,SPECTRA,', where the first value or a query mark sits. Both echoed
        /// bounds, fields 2 and 3, must equal the stored window exactly.
        /// </summary>
        private bool ProcessSpectra(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    // Ignore commands sent from POISED.
                    if (bytes[12] == (byte) '?') return false;

                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (!(_spectraWlBegin == Int16.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) {
                        if (!(_spectraWlEnd == Int16.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    return true;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Byte 8 follows 'ACK,FIT,'; fields 2 and 3 must equal _fitWlBegin and _fitWlEnd exactly.
        /// </summary>
        private bool ProcessFit(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    // Ignore commands sent from POISED.
                    if (bytes[8] == (byte) '?') return false;

                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (!(_fitWlBegin == Int16.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) {
                        if (!(_fitWlEnd == Int16.Parse(UtfString(_parseBuff)))) return false;
                    }
                    else return false;
                    return true;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Byte 8 follows 'ACK,CTD,'. The echo is checked against the snapshot SendCTD sent, in
        /// send order: the time exactly, then temperature, salinity and depth within Tolerance; a
        /// missing field fails the check.
        /// </summary>
        private bool ProcessCtd(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    // Ignore commands sent from POISED.
                    if (bytes[8] == (byte) '?') return false;

                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (!(_lastSentCtdPosixTime == uint.Parse(UtfString(_parseBuff)))) return false;
                    }
					else {
						return false;
					}
                    // Allow 0.1 degrees of tolerance
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) {
                        if (System.Math.Abs(_lastSentCtdTemperature - Double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else return false;
                    // Allow for 0.1 practical salinity units of tolerance
                    if (Utils.getField(bytes, (byte) ',', 4, ref _parseBuff) > 0) {
                        if (System.Math.Abs(_lastSentCtdSalinity - Double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else return false;
                    // Allow for 0.1 decibar unit of tolerance
                    if (Utils.getField(bytes, (byte) ',', 5, ref _parseBuff) > 0) {
                        if (System.Math.Abs(_lastSentCtdDepth - Double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else return false;
                    return true;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Byte 8 follows 'ACK,RTC,'; the echoed seconds must equal the value SetRTC captured
        /// before sending.
        /// </summary>
        private bool ProcessRtc(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    // Ignore commands sent from POISED.
                    if (bytes[8] == (byte) '?') return false;

                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) {
                        if (uint.Parse(UtfString(_parseBuff)) == _rtcPosixTime) return true;
                    }
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// The SL acknowledgement needs no check; the data record that follows is handled as a
        /// Sample record.
        /// </summary>
        private bool ProcessSendLast(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    return false;
                }
                case ResponseCode.Nak: {
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Every path returns false: TS replies owe no ACK, and the DAT echo is handled through
        /// ProcessTakeSampleDat.
        /// </summary>
        private bool ProcessTakeSample(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.CompareArray(bytes, 7, RespCmd, 0, 3)) return false;
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3)) return false;
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3)) return false;
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Stores the reported configuration from field 2; no ACK is owed.
        /// </summary>
        private bool ProcessMscSensorConfiguration(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) _sensorConfig = ((SensorConfig) byte.Parse(UtfString(_parseBuff)));
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Keeps the reported time of the last collection; no ACK is owed.
        /// </summary>
        private bool ProcessTimeOfLastSampleCollection(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) _timeOfLastCollectionSecs = double.Parse(UtfString(_parseBuff));
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Converts the whole array, trailing bytes included, into a new string, so the result
        /// stays valid after _sbTemp is reused; any text being built in _sbTemp is lost.
        /// </summary>
        private string UtfString(byte[] bytes) {
            _sbTemp.Clear().Append(Encoding.UTF8.GetChars(bytes));
            return _sbTemp.ToString();
        }

        /// <summary>
        /// Field 2 is the sample count and field 3 the time of the last sample; an absent field
        /// keeps its previous value.
        /// </summary>
        private bool ProcessSampleCounterResponse(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) _sampleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) _sampleLastTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Fields 2, 3 and 4 hold the cycle count, the reset count and the time of the last reset;
        /// absent fields keep their previous values.
        /// </summary>
        private bool ProcessPowerCounterResponse(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) _powerCycleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) _powerResetCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, (byte) ',', 4, ref _parseBuff) > 0) _powerLastResetTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Field 2 is the error count and field 3 the time of the last error.
        /// </summary>
        private bool ProcessErrorCounterResponse(byte[] bytes, ResponseCode code) {
            switch (code) {
                case ResponseCode.Ack: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) _errorCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, (byte) ',', 3, ref _parseBuff) > 0) _errorLastTime = uint.Parse(UtfString(_parseBuff));
                    return false;
                }
                case ResponseCode.Nak: {
                    if (Utils.getField(bytes, (byte) ',', 2, ref _parseBuff) > 0) EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    return false;
                };
                default: return false;
            }
        }

        /// <summary>
        /// Logs the whole E record; returns true whenever the code is Error, which is how
        /// ProcessMessage calls it.
        /// </summary>
        private bool ProcessErrorRecord(byte[] bytes, ResponseCode code) {
            if (code != ResponseCode.Error) return false;
            EngrLogger.writeToColumns(msgHeader + UtfString(bytes));
            return true;
        }

        #endregion

        #region PublishMethods

        /// <summary>
        /// Waits for TakeSampleDat rather than TakeSample, so only the 'TS,DAT' echo ends the wait;
        /// a plain TS or TS,CMD echo keeps it Busy.
        /// </summary>
        public void TakeSample() {
            CopyCommand(CmdTakeSample);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.TakeSampleDat;
        }

        /// <summary>
        /// In NoSensor mode _expectedResponse keeps whatever value it had before.
        /// </summary>
        public void ReqLastRecord() {
            CopyCommand(CmdSendLast);
            WriteOutBuffer();
            switch (CurrentMode) {
                case SampleMode.ISUS: {
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                }
                case SampleMode.DuraFET: {
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                }
                case SampleMode.NoSensor: {
                    break;
                }
            }
        }

        /// <summary>
        /// Replies to Sleep, Off and Init complete these waits but are not validated, so no ACK
        /// follows them.
        /// </summary>
        public void Suspend() {
            CopyCommand(CmdSleep);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Sleep;
        }

        public void Shutdown() {
            CopyCommand(CmdOff);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Off;
        }

        public void InitMsc() {
            CopyCommand(CmdInit);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Init;
        }

        /// <summary>
        /// The buffers are cleared after power is applied so bytes picked up while the channel
        /// switches on are not parsed as replies.
        /// </summary>
        public void powerUp() {
            EngrLogger.writeToColumns("[MSC] Powering up MSC");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.MSCChannel);
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public void powerDown() {
            EngrLogger.writeToColumns("[MSC] Powering down MSC");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.MSCChannel);
        }

        /// <summary>
        /// The clock value is captured into _rtcPosixTime before sending so ProcessRtc can compare
        /// the echo with exactly what went out; e.g. after 'RTC,123456' the echo must carry 123456.
        /// </summary>
        public void SetRTC() {
            _rtcPosixTime = Utils.SecondsSinceEpoch;
            CopyCommand(CmdRtc);
            AddComma();
            AddField(_rtcPosixTime);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Builds 'RTC,?'; ProcessRtc owes an ACK for the reply only if the returned seconds equal
        /// _rtcPosixTime.
        /// </summary>
        public void ReqRTC() {
            CopyCommand(CmdRtc);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Only stages and logs the values (the log lists salinity, temperature, depth); nothing is
        /// sent until SequenceSendCtdValues takes its snapshot.
        /// </summary>
        public void SetCTDValues(uint posixTime, float temperature, float salinity, float depth) {
            _ctdPosixTime = posixTime;
            _ctdTemperature = temperature;
            _ctdSalinity = salinity;
            _ctdDepth = depth;
            _sbTemp.Clear();
            _sbTemp.Append("Setting MSC time and CTD Values: ");
            _sbTemp.Append(_ctdPosixTime.ToString());
            _sbTemp.Append(',');
            _sbTemp.Append(_ctdSalinity.ToString("f2"));
            _sbTemp.Append(',');
            _sbTemp.Append(_ctdTemperature.ToString("f3"));
            _sbTemp.Append(',');
            _sbTemp.Append(_ctdDepth.ToString("f2"));

            EngrLogger.writeToColumns(_sbTemp);
        }

        /// <summary>
        /// The field order time, temperature, salinity, depth matches fields 2 to 5 checked by
        /// ProcessCtd; floats go out with four decimals, so 12.5 becomes '12.5000'.
        /// </summary>
        public void SendCTD() {
            CopyCommand(CmdCtd);
            AddComma();
            AddField(_lastSentCtdPosixTime);
            AddComma();
            AddField(_lastSentCtdTemperature);
            AddComma();
            AddField(_lastSentCtdSalinity);
            AddComma();
            AddField(_lastSentCtdDepth);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Builds 'CTD,?'; ProcessCtd ignores an echo with '?' at byte 8.
        /// </summary>
        public void ReqCTD() {
            CopyCommand(CmdCtd);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Stores the window only; SendFitWindow transmits it, and ProcessFit compares the echo
        /// with it.
        /// </summary>
        public void SetFitWindow(short wlBegin, short wlEnd) {
            _fitWlBegin = wlBegin;
            _fitWlEnd = wlEnd;
        }

        /// <summary>
        /// Sends 'FIT,begin,end' in the order ProcessFit checks.
        /// </summary>
        public void SendFitWindow() {
            CopyCommand(CmdFit);
            AddComma();
            AddField(_fitWlBegin);
            AddComma();
            AddField(_fitWlEnd);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        public void ReqFitWindow() {
            CopyCommand(CmdFit);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        /// <summary>
        /// Stores the window only; SendSpectra transmits it, and ProcessSpectra compares the echo
        /// with it.
        /// </summary>
        public void SetSpectra(short wlBegin, short wlEnd) {
            _spectraWlBegin = wlBegin;
            _spectraWlEnd = wlEnd;
        }

        public void SendSpectra() {
            CopyCommand(CmdSpectra);
            AddComma();
            AddField(_spectraWlBegin);
            AddComma();
            AddField(_spectraWlEnd);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        public void ReqSpectra() {
            CopyCommand(CmdSpectra);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        /// <summary>
        /// Stored for Bake to send and for ProcessBake's comparison.
        /// </summary>
        public void SetBakeDuration(short duration) {
            _bakeDuration = duration;
        }

        public void Bake() {
            CopyCommand(CmdBake);
            AddComma();
            AddField(_bakeDuration);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Bake;
        }

        /// <summary>
        /// Each call asks for one error message; an E record, or an ACK/NAK naming SE, ends the
        /// wait.
        /// </summary>
        public void ReqErrorMessage() {
            CopyCommand(CmdSendError);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.SendError;
        }

        /// <summary>
        /// Sends the enum's number, so ISUS goes out as 'MODE,1'.
        /// </summary>
        public void SendMode() {
            CopyCommand(CmdMode);
            AddComma();
            AddField((uint) CurrentMode);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        public void ReqMode() {
            CopyCommand(CmdMode);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        /// <summary>
        /// Waits for NoCmd, that is, a bare reply whose byte 3 is a carriage return.
        /// </summary>
        public void Wake() {
            WriteBytes(CmdWake);
            _expectedResponse = ResponseCmd.NoCmd;
        }

        /// <summary>
        /// Completes on an ACK/NAK naming C or on an H record, both of which map to IsusDuraConfig.
        /// </summary>
        public void ReqSensorConfig() {
            WriteBytes(CmdIsusDuraConfig);
            _expectedResponse = ResponseCmd.IsusDuraConfig;
        }

        /// <summary>
        /// Each of these one-byte queries waits for the reply whose single letter at byte 4 matches
        /// the byte sent.
        /// </summary>
        public void ReqErrorCount() {
            WriteBytes(CmdError);
            _expectedResponse = ResponseCmd.ErrorCounter;
        }

        public void ReqPowerCount() {
            WriteBytes(CmdPower);
            _expectedResponse = ResponseCmd.PowerCounter;
        }

        public void ReqMscSampleCount() {
            WriteBytes(CmdSample);
            _expectedResponse = ResponseCmd.SampleCounter;
        }

        public void ReqSampleTime() {
            WriteBytes(CmdTime);
            _expectedResponse = ResponseCmd.TimeOfLastSample;
        }

        public void ReqMscConfig() {
            WriteBytes(CmdMscConfig);
            _expectedResponse = ResponseCmd.MscSensorConfig;
        }

        public void DummyReq() {}

        #region Output

        /// <summary>
        /// Zeroes the command buffer; CopyCommand and WriteBytes do the same themselves.
        /// </summary>
        private void ClearOutBuffer() {
            ClearBuffer(ref _outBytes);
        }

        private static void ClearBuffer(ref byte[] inBytes) {
            Array.Clear(inBytes, 0, inBytes.Length);
        }

        /// <summary>
        /// Appends ',?', which turns the command into a query.
        /// </summary>
        private void AddRequest() {
            AddComma();
            _outBytes[_outLength++] = (byte) '?';
        }

        private void AddComma() {
            _outBytes[_outLength++] = (byte) ',';
        }

        /// <summary>
        /// Appends the decimal text of the value at _outLength.
        /// </summary>
        private void AddField(short value) {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        /// <summary>
        /// Copies _field to the end of the command and advances _outLength; the command must have
        /// been started with CopyCommand.
        /// </summary>
        private void CopyField() {
            Array.Copy(_field, 0, _outBytes, _outLength, _field.Length);
            _outLength += _field.Length;
        }

        private void AddField(uint value) {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        /// <summary>
        /// Uses four fixed decimals, so -1.5 becomes '-1.5000'.
        /// </summary>
        private void AddField(float value) {
            _field = Encoding.UTF8.GetBytes(value.ToString("F4"));
            CopyField();
        }

        /// <summary>
        /// Starts a new command: zeroes the whole buffer so no byte of a longer earlier command
        /// remains, copies the name, and sets _outLength to its length; the Add methods append
        /// after it.
        /// </summary>
        private void CopyCommand(byte[] cmd) {
            Array.Clear(_outBytes, 0, _outBytes.Length);
            Array.Copy(cmd, _outBytes, cmd.Length);
            _outLength = cmd.Length;
        }

        /// <summary>
        /// Replaces the buffer contents with one byte and sends it immediately.
        /// </summary>
        private void WriteBytes(byte inByte) {
            Array.Clear(_outBytes, 0, _outBytes.Length);
            _outBytes[0] = inByte;
            _outLength = 1;
            WriteOutBuffer();
        }

        #endregion

        #region Sequencing

        /// <summary>
        /// Arms the combined run only when it is idle, so repeated calls do not restart it;
        /// SequencePHandNO3Samples returns -1 until this has been called.
        /// </summary>
        public void startPHandNO3SampleSequence() {
            if (_pHandNO3Sequence < 0) {
                _pHandNO3Sequence = 0;
                EngrLogger.writeToColumns("Staring PH and NO3 sample sequence");
            }
        }
        /// <summary>
        /// Polled driver for a run of CTD upload, ISUS sample and DuraFET sample; returns 0 while a
        /// step is pending, 1 when all are finished, and -1 when not armed or on failure. A
        /// sub-sequence returning 1 lets the run fall through to the next step in the same call,
        /// while a 0 returns at once so the caller polls again.
        /// </summary>
        public int SequencePHandNO3Samples() {
            try {
                if (_pHandNO3Sequence < 0) return -1;
                int rslCtdCode;
                switch (_pHandNO3Sequence) {
                    case 0: {
                        EngrLogger.writeToColumns("[MSC] Starting ISUS sample");
                        _pHandNO3Sequence++;
                        goto case 1;
                    }
                    case 1: {
                        rslCtdCode = SequenceSendCtdValues();
                        if (rslCtdCode == 0) {
                           return rslCtdCode;
                        }
                        if (rslCtdCode == 1) {
                            _pHandNO3Sequence++;
                        }
                        else {
                            // Any result other than 0 or 1 counts as failure of the CTD step and
                            // ends the run.
                            goto default;
                        }
                        goto case 2;
                    }
                    case 2: {
                        // SequenceSample sets _sampleSequence to -1 when it returns 1, so the
                        // DuraFET step starts its own sample from the beginning.
                        int rslISUS = SequenceSample(SampleMode.ISUS);
                        if (rslISUS == 0) return rslISUS;
                        if (rslISUS == 1) {
                            _pHandNO3Sequence++;
                        }
                        else {
                            goto default;
                        }
                        goto case 3;
                    }
                    case 3: {
                        EngrLogger.writeToColumns("[MSC] Starting pH sample");
                        _pHandNO3Sequence++;
                        goto case 4;
                    }
                    case 4: {
                        var rslDF = SequenceSample(SampleMode.DuraFET);
                        if (rslDF == 0) return rslDF;
                        if (rslDF == 1) {
                            _pHandNO3Sequence++;
                        }
                        else {
                            goto default;
                        }

                        goto case 5;
                    }
                    case 5: {
                        // Disarms, so a new run needs startPHandNO3SampleSequence again.
                        _pHandNO3Sequence = -1;
                        return 1;
                    }
                    default: {
                        EngrLogger.writeToColumns("[MSC] ERROR: Failed sample sequence, sequence value: " + _pHandNO3Sequence);
                        _pHandNO3Sequence = -1;
                        return -1;
                    }
                } // switch
            }
            catch (Exception e) {
                // The sample and run counters are reset so the next attempt starts clean; the
                // other sequencers and the wait state are left as they are.
                _sampleSequence = -1;
				_pHandNO3Sequence = -1;
                EngrLogger.writeToColumns("[MSC] SequencePHandN3 critical failure" + e);
                return -1;
            }
        }
        
        /// <summary>
        /// Polled sampler that sets the mode and then takes a sample; returns 0 while pending, 1
        /// when finished and -1 on failure. Step 0 jumps straight to step 2, so no Wake is sent at
        /// the start of a sample. When the mode wait finishes, the method falls into step 3 in the
        /// same call, and TakeSample goes out at once if an ACK was just sent; otherwise it waits
        /// out the 250 ms gap.
        /// </summary>
        public int SequenceSample(SampleMode mode) {
            WfrState wfrCode;
            short result = 0;

            if (_sampleSequence < 0) {
                _sampleSequence = 0;
            }
			try {

				switch (_sampleSequence) {
					case 0: {
						_remainingAttempts = MaxAttempts;
						_sampleSequence = 2;
						goto case 2;
					}
					case 1: {
						wfrCode = WaitForResponse(Wake, _wfrTimeout);
						result = CheckStateAndTryAgain(wfrCode, ref _sampleSequence, ref _remainingAttempts);
						if (wfrCode == WfrState.Done) {
							goto case 2;
						}
						return result;
					}
					case 2: {
						// CurrentMode must be set before SendMode, which both sends it and is
						// compared with it by ProcessMode.
						CurrentMode = mode;
						wfrCode = WaitForResponse(SendMode, _wfrTimeout);
						result = CheckStateAndAdvance(wfrCode, ref _sampleSequence);
						if (wfrCode == WfrState.Done) {
							goto case 3;
						}
						return result;
					}
					case 3: {
						wfrCode = WaitForResponse(TakeSample, _wfLongTimeout);
						// CheckGoodSampleState moves to step 4 on an ACK and to step 5 on anything
						// else; step 5 has no case and ends as failure below.
						return CheckGoodSampleState(wfrCode, ref _sampleSequence);
					}
					case 4: {
						_sampleSequence = -1;
						EngrLogger.writeToColumns("[MSC] Done Sampling.");
						return 1;
					}
				}
				// Any step without a case, such as 5 after a NAK to the sample, resets the
				// sequence and fails.
				_sampleSequence = -1;
				return -1;
			}
			catch(Exception e) {
				_sampleSequence = -1;
				EngrLogger.writeToColumns("[MSC] Sample():" + e);
				return -1;
			}
        }

        /// <summary>
        /// Sets the listed sequencers back to idle; _spectraSequence, the wait state and any owed
        /// ACK are left as they are.
        /// </summary>
        public void ResetSequencers() {
            EngrLogger.Comment("[MSC] Resetting Sequencers");
            _initSequence = -1;
            _ctdSequence = -1;
            _dlSequence = -1;
            _fitSequence = -1;
            _sampleSequence = -1;
            _pHandNO3Sequence = -1;
        }


        /// <summary>
        /// Polled start-up: wake, set the clock, select ISUS and read its configuration, pause,
        /// wake again, select DuraFET and read its configuration, pause, then return 1. A step that
        /// completes advances the counter but still returns 0, so each later step needs at least
        /// one more call.
        /// </summary>
        public int SequenceInitializeProfile() {
            if (_initSequence < 0) {
                _initSequence = 0;
            }
		
            switch (_initSequence) {
                case 0: {
                    _initSequence++;
					_remainingAttempts = MaxAttempts;
                    goto case 1;
				}
                case 1: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _initSequence, ref _remainingAttempts);
                }	
                case 2: {
					// Resetting here gives the second Wake, in step 6, a full MaxAttempts.
					_remainingAttempts = MaxAttempts;
                    WfrState wfrState = WaitForResponse(SetRTC, _wfLongTimeout);
                    return CheckStateAndAdvance(wfrState, ref _initSequence);
                }
                case 3: {
                    CurrentMode = SampleMode.ISUS;
                    WfrState wfrState = WaitForResponse(SendMode, _wfrTimeout);
                    return CheckStateAndAdvance(wfrState, ref _initSequence);
                }
                case 4: {
                    WfrState wfrState = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    return CheckStateAndAdvance(wfrState, ref _initSequence);
                }
                case 5: {
                    // Holds until _wfCfgTimeout has passed since step 4 completed before the
                    // controller is woken again.
                    if ((DateTime.Now - _timeLastSeqSuccess) < _wfCfgTimeout)
                        return 0;
                    _initSequence++;
                    goto case 6;
                }
                case 6: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _initSequence, ref _remainingAttempts);
                }
                case 7: {
                    CurrentMode = SampleMode.DuraFET;
                    WfrState wfrState = WaitForResponse(SendMode, _wfrTimeout);
                    // Steps 7 and 8 send any failure to the default branch; success or a pending
                    // wait returns 0.
                    if (CheckStateAndAdvance(wfrState, ref _initSequence) >= 0) return 0;
                    goto default;
                }
                case 8: {
                    WfrState wfrState = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    if (CheckStateAndAdvance(wfrState, ref _initSequence) >= 0) return 0;
                    goto default;
                }
                case 9: {
                    // Final pause after the DuraFET configuration step before success is reported.
                    if (DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout) return 0;

                    _initSequence = -1;
                    return 1;
                }
                default: {
                    _initSequence = -1;
                    // Failed
                    return -1;
                }
            }
        }

        /// <summary>
        /// Polled download of queued error messages: wake with retries, then request messages one
        /// at a time until an EOF record is seen. Each message that completes a request returns 0
        /// and stays on step 2, so the next call sends another SE.
        /// </summary>
        public int SequenceDownloadErrors() {
            if (_dlSequence < 0) {
                _dlSequence = 0;
            }
            switch (_dlSequence) {
                case 0: {
                    _remainingAttempts = MaxAttempts;
                    _dlSequence++;
                    goto case 1;
                }
                case 1: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _dlSequence, ref _remainingAttempts);
                }
                case 2: {
					WfrState wfrState = WaitForResponse(ReqErrorMessage, _wfrTimeout);
					if (wfrState == WfrState.Done) {
						// The code is checked here as well as while Busy because an EOF may have
						// arrived after the record that completed the request.
						if (_lastResponse == ResponseCode.Eof) {
							// No More Errors
							_dlSequence = -1;
							return 1;
						}
						return 0;
					}
					// A timeout ends the download as failure.
					if (wfrState == WfrState.Failed) {
						goto default;
					}
					if (_lastResponse == ResponseCode.Eof) {
						// No More Errors
						// EOF does not match the expected reply, so the wait ends here.
						_wfrState = WfrState.Undetermined;
						_dlSequence = -1;
						return 1;
					}
					return 0;
                }
                default: {
                    _dlSequence = -1;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Copies the staged CTD values into the snapshot used for sending and checking.
        /// </summary>
        private void SetLastSentCTDValues() {
            _lastSentCtdPosixTime = _ctdPosixTime;
            _lastSentCtdSalinity = _ctdSalinity;
            _lastSentCtdTemperature = _ctdTemperature;
            _lastSentCtdDepth = _ctdDepth;
        }

        /// <summary>
        /// Polled CTD upload: snapshot the staged values, wake the controller with retries, send
        /// the values and wait for a confirmed echo; returns 0 while pending, 1 at the end and -1
        /// on failure.
        /// </summary>
        public int SequenceSendCtdValues() {
            if (_ctdSequence < 0) {
                // The snapshot is taken only when the sequence starts, so SetCTDValues during a
                // run does not affect it.
                SetLastSentCTDValues();
                _sbTemp.Clear();
                _sbTemp.Append("[MSC] Starting MSC Sequence CTDValues (time, press, temp, salinity) ");
                _sbTemp.Append(_lastSentCtdPosixTime.ToString());
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdDepth.ToString("f2"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdTemperature.ToString("f3"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdSalinity.ToString("f2"));
                EngrLogger.writeToColumns(_sbTemp);
                SetLastSentCTDValues();
                _ctdSequence = 0;
            }
            switch (_ctdSequence) {
                case 0: {
                    _remainingAttempts = MaxAttempts;
                    _ctdSequence++;
                    goto case 1;
                }
                case 1: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _ctdSequence, ref _remainingAttempts);
                }
                case 2: {
                    WfrState wfrState = WaitForResponse(SendCTD, _wfLongTimeout);
                    return CheckStateAndAdvance(wfrState, ref _ctdSequence);
                }
                case 3: {
                    _ctdSequence = -1;
                    return 1;
                }
                default: {
                    _ctdSequence = -1;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Same flow as the CTD upload; wlBegin and wlEnd are stored only on the call that starts
        /// the sequence and are ignored while it runs.
        /// </summary>
        public int SequenceSendSpectraValues(short wlBegin, short wlEnd) {
            if (_spectraSequence < 0) {
                SetSpectra(wlBegin, wlEnd);
                _spectraSequence = 0;
            }
            switch (_spectraSequence) {
                case 0: {
                    _remainingAttempts = MaxAttempts;
                    _spectraSequence++;
                    goto case 1;
                }
                case 1: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _spectraSequence, ref _remainingAttempts);
                }
                case 2: {
                    WfrState wfrState = WaitForResponse(SendSpectra, _wfLongTimeout);
                    return CheckStateAndAdvance(wfrState, ref _spectraSequence);
                }
                case 3: {
                    _spectraSequence = -1;
                    return 1;
                }
                default: {
                    _spectraSequence = -1;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Same flow as the CTD upload; wlBegin and wlEnd are stored only on the call that starts
        /// the sequence and are ignored while it runs.
        /// </summary>
        public int SequenceSendFitValues(short wlBegin, short wlEnd) {
            if (_fitSequence < 0) {
                SetFitWindow(wlBegin, wlEnd);
                _fitSequence = 0;
            }
			
            switch (_fitSequence) {
                case 0: {
                    _remainingAttempts = MaxAttempts;
                    _fitSequence++;
                    goto case 1;
                }
                case 1: {
                    WfrState wfrState = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(wfrState, ref _fitSequence, ref _remainingAttempts);
                }
                case 2: {
                    WfrState wfrState = WaitForResponse(SendFitWindow, _wfLongTimeout);
                    return CheckStateAndAdvance(wfrState, ref _fitSequence);
                }
                case 3: {
                    _fitSequence = -1;
                    return 1;
                }
                default: {
                    _fitSequence = -1;
                    return -1;
                }
            }
        }

        /// <summary>
        /// Maps a wait result to a sequencer return: Failed sets the counter to -1 and gives -1,
        /// while Done advances the counter and stamps _timeLastSeqSuccess but still gives 0, and
        /// anything else gives 0. A sequence therefore returns 1 only from its final step, on a
        /// later call.
        /// </summary>
        public short CheckStateAndAdvance(WfrState state, ref short sequence) {
            switch (state) {
                case WfrState.Failed: {
                    EngrLogger.writeToColumns("[MSC] ERROR: Failed Sample on Sequence #" + sequence);
                    sequence = -1;
                    return -1;
                }
                case WfrState.Busy: {
                    return 0;
                }
                case WfrState.Done: {
                    sequence++;
                    _timeLastSeqSuccess = DateTime.Now;
                    return 0;
                }
                default: {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Used for Wake steps: Done advances as usual, each Failed (timeout) spends one attempt,
        /// and Busy costs nothing. E.g. with MaxAttempts 10 and a 3 s reply timeout, ten unanswered
        /// Wakes, about 30 s in all, fail the sequence. The zero test also runs on Busy, so the
        /// counter has to be reset at the start of each sequence.
        /// </summary>
        public short CheckStateAndTryAgain(WfrState state, ref short sequence, ref short remainingAttempts) {
            if (state == WfrState.Done) return CheckStateAndAdvance(state, ref sequence);

            if (state != WfrState.Busy) {
                remainingAttempts--;
            }
            if (remainingAttempts == 0) {
                sequence = -1;
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Done with an ACK moves one step, to the finishing step; Done with anything else, such as
        /// a NAK, moves two and lands on a step with no case. Failed sets the counter to 0 rather
        /// than -1 and returns -1.
        /// </summary>
        private int CheckGoodSampleState(WfrState state, ref short sequence) {
            switch (state) {
                case WfrState.Failed: {
                    EngrLogger.writeToColumns("[MSC] ERROR Failed Sample on Sequence #" + _sampleSequence);
                    sequence = 0;
                    return -1;
                }
                case WfrState.Busy: {
                    return 0;
                }
                case WfrState.Done: {
                    if (_lastResponse == ResponseCode.Ack) {
                        sequence++;
                        return 0;
                    }
                    sequence += 2;
                    return 0;
                }
                default: {
                    return 0;
                }
            }
        }

        /// <summary>
        /// True while the minimum gap since _wfrStartTime has not yet passed: 250 ms after a
        /// command, zero after an ACK.
        /// </summary>
        private bool NeedToWait { get { return (DateTime.Now - _wfrStartTime) < _cmdWaitSpan; } }

        /// <summary>
        /// Called on every poll with the same command and timeout until it returns Done or Failed.
        /// From Undetermined it waits out the gap, sends the command once and becomes Busy. Busy
        /// lasts until the LastCommand setter marks Done or the timeout, counted from the send,
        /// passes. On Done an owed ACK goes out first; then it returns Done and is Undetermined for
        /// the next step.
        /// </summary>
        public WfrState WaitForResponse(SendCommand sendCommand, TimeSpan timeOut) {
            switch (_wfrState) {
                case WfrState.Undetermined: {
                    if (NeedToWait) {
                        return WfrState.Busy;
                    }
                    _wfrStartTime = DateTime.Now;
                    sendCommand();
                    // Restores the regular gap, so the next command waits 250 ms from this send
                    // unless an ACK shortens it.
                    _cmdWaitSpan = _cmdWaitSpanReg;
                    _wfrState = WfrState.Busy;
                    return WfrState.Busy;
                };

                case WfrState.Busy: {
                    if ((DateTime.Now - _wfrStartTime) > timeOut) {
                        // The timeout is logged with the send method's name and falls through to
                        // Failed below.
                        EngrLogger.writeToColumns("[MSC] Timeout for Command" + sendCommand.Method.Name);
                    }
                    else {
                        return WfrState.Busy;
                    }
                    break;
                }
                case WfrState.Done: {
                    if (_needToSendAck) {
                        if ((DateTime.Now - _wfrStartTime) > _wfaTimeout) {
                            SendAck();
                            // The wait is re-dated at the ACK and the gap set to zero, so the
                            // following command may go out on the next poll.
                            _wfrStartTime = DateTime.Now;
                            _cmdWaitSpan = _cmdWaitSpanPostAck;
                            _needToSendAck = false;
                        }
                        else {
                            // Reported as Busy until the ACK has gone out, so the caller does not
                            // advance early.
                            return WfrState.Busy;
                        }
                    }
                    _wfrState = WfrState.Undetermined;
                    return WfrState.Done;
                }
            }
            // If it gets down to here, it's a timeout
            _wfrState = WfrState.Undetermined;
            // Clearing the code keeps callers from reading a stale Ack or Eof after a timeout.
            _lastResponse = ResponseCode.Unknown;
            return WfrState.Failed;
        }

        #endregion

        #endregion
                }
}
