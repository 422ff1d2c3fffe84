/*
 * Builds one tab-separated science row per sample cycle from up to six instruments and writes it
 * into a .msg file, between header, CP data, GPS and footer sections; a separate .log file takes
 * plain lines. openNewMsgFile must run first, because its first call fetches the instrument
 * singletons and creates the file queue. startNewSampleCycle records the requested instruments,
 * sets NaN placeholders and triggers the instruments. postSample fills a column and sets a posted
 * bit for each reply. writeSample emits the row once every requested bit is posted, or when
 * endSampleCycle or the next cycle forces it, and counts missed replies.
 */
namespace HWModules 
{
  using System;
  using System.IO;
  using System.Text;
  using System.Threading;
  using gpsUBlox;
  using Microsoft.SPOT;
  using Microsoft.SPOT.IO;
  using Microsoft.SPOT.Hardware;
  using GHI.IO.Storage;
  using SWModules;

  public static class SciLogger
  {
    /// <summary>
    /// Bit flags, so several instruments combine in one mask; None (0) is the empty mask that
    /// sampling and posted test against. AllInstruments is 0x3F = 1+2+4+8+16+32, the six bits from
    /// Ctd through Radiometer.
    /// </summary>
    [Flags]
    public enum Instruments : uint { Ctd = 1, Optode = 2, Ph = 4, NO3 = 8, Flbb = 16, Radiometer = 32,
                           Reserved1 = 64, Reserved2 = 128, Reserved3 = 256, Reserved4 = 512,
                           Reserved5 = 1024, Reserved6 = 2048, Reserved8 = 4096, Reserved9 = 8192,
                           Reserved10 = 16384, Reserved11 = 32768,
                           AllInstruments = 0x3F, // just until radiometer (FLBB not working always)
                           None = 0 };


     /// <summary>
     /// Instrument singletons, fetched on the first openNewMsgFile call; until then they are null
     /// and the sample-cycle methods that use them cannot run.
     /// </summary>
     private static CTD1 ctd1;
     private static FLBB1 flbb1;
     private static MSC1 msc1;
     private static Optode1 optode1;
     private static Radiometer1 radiometer1;

     private static StringBuilder msgFileName = new StringBuilder (64);
     private static StringBuilder logFileName = new StringBuilder (64);


/////////////////////////////////////////////
// THIS is the main data log file           //
/////////////////////////////////////////////

     //$ UpdnD22v1 113 #incr 2 2016-06-14T19:32:29Z 33.9376667 -120.967 rec11
     //$ Comment	Date Time	pres (dBar)	temp (degC)	sal (ppt)	Topt (degC)	TPhase (deg)	RPhase (deg)	pH (V)	NO3 (V)	FSig (counts)	BbSig (counts)	TSig (counts)	OCR Ch1 (uW/cm2/nm)	OCR Ch2	OCR Ch3	OCR Ch4
     //$ 

      private static byte[] colNames = Encoding.UTF8.GetBytes("$ Comment\tDate Time\tpres (dBar)\ttemp (degC)\tsal (ppt)\tTopt (degC)\tTPhase (deg)\tRPhase (deg)\tpH (V)\tNO3 (V)\tFSig (counts)\tBbSig (counts)\tTSig (counts)\tOCR Ch1 (uW/cm2/nm)\tOCR Ch2\tOCR Ch3\tOCR Ch4\r\n");
     //Nov 2016 added OCR NaN's to sampleStates below

      private static StringBuilder sbTemp = new StringBuilder (2000);  // used for more than one thing
      private static StringBuilder sbTemp2 = new StringBuilder(2000);
      private static readonly byte[] CRLF = new byte[] { 0x0D, 0x0A };
      private const byte tab = 9;

      /// <summary>
      /// Text that closeMsgFile writes as the GPS line; it reads no fix until updateLatLon rebuilds
      /// it.
      /// </summary>
      private static StringBuilder gpsPositionSB = new StringBuilder("Lon Lat numSats gpsFixTime TTFF:\t no fix");

     // .msg file sections
      private static StringBuilder msgFileFooter = new StringBuilder (1024);
      /// <summary>
      /// Header lines collect here through appendToMsgHeader until writeMsgHeader writes and clears
      /// them; cpData collects from openNewMsgFile until writeCPData writes it.
      /// </summary>
      private static StringBuilder msgFileHeader = new StringBuilder (1024);
      private static StringBuilder cpData = new StringBuilder (2048);

     // msg file body
      private static StringBuilder ctdSB = new StringBuilder (32);
      /// <summary>
      /// Column groups for the current row: startNewSampleCycle fills each requested group with NaN
      /// placeholders, one per column, and postSample replaces it with the reply. A group that was
      /// not requested keeps its previous text.
      /// </summary>
      private static StringBuilder optodeSB = new StringBuilder (64);
      private static StringBuilder phSB = new StringBuilder (16);
      private static StringBuilder no3SB = new StringBuilder (16);
      private static StringBuilder flbbSB = new StringBuilder (16);
      private static StringBuilder radiometerSB = new StringBuilder (16);
      private static StringBuilder startStateSB = new StringBuilder (32);


      /// <summary>
      /// Both are set when a cycle requests pH or NO3, and both are cleared when the CTD reply is
      /// posted or the cycle ends.
      /// </summary>
      public static bool waitForCTDThenGetPH = false; // always files for first one
      public static bool waitForCTDThenGetNO3 = false;

      /// <summary>
      /// Running totals of cycles in which a requested instrument never posted; writeSample
      /// increments and logs them, and nothing in this class resets them.
      /// </summary>
      private static int missedCTD = 0;
      private static int missedOptode = 0;
      private static int missedPH = 0;
      private static int missedNO3 = 0;
      private static int missedFLBB = 0;
      private static int missedOCR = 0;

      private static StringBuilder sampleStartTimeStamp = new StringBuilder (32);

      private static FileStream msgFile;
      private static FileStream logFile;

      public delegate void SendLineDelegate (StringBuilder s);
      public static event SendLineDelegate SendConsoleLine;

      /// <summary>
      /// instrumentsToSample is what the current cycle asked for and instrumentsPosted is what has
      /// replied; the row is complete when the two masks are equal, and both return to None after
      /// each write.
      /// </summary>
      private static Instruments instrumentsToSample;
      private static Instruments instrumentsPosted;

      /// <summary>
      /// Last CTD values stored by setCTDValues. Until the first call they stay at float.MaxValue
      /// with a fixed initial timestamp, and those are what a CTD post would forward to MSC1.
      /// </summary>
      private static float postedCTDPressure = float.MaxValue, postedCTDTemperature = float.MaxValue, postedCTDSalinity = float.MaxValue;
      private static DateTime postedCTDTimestamp = new DateTime (2000, 01, 01);

      /// <summary>
      /// Scratch buffer for one parsed field, cleared before every Utils.getField call so a short
      /// field is not followed by bytes left from a longer one.
      /// </summary>
      private static byte[] returnBytes = new byte[32];
      private static TimeSpan isDoneStartTime = new TimeSpan();  // zero initially
      /// <summary>
      /// Timeout window for isPHandNO3Done: one minute of machine time, counted from the poll made
      /// while firstCheck is true.
      /// </summary>
      private static TimeSpan isDoneWaitSpan = new TimeSpan (0,1,0);
      private static bool firstCheck = true;

      /// <summary>
      /// Queue of file names to transfer, and the one record whose bytes are set before each
      /// Enqueue; the queue is created on the first openNewMsgFile call.
      /// </summary>
      private static FileQueue _fileQ;
      private static QRecord _qRecord;

      private static StringBuilder currentState;
      public static StringBuilder CurrentState {get {return currentState;} set {currentState = value;} }
/********************************/

      public static void openNewMsgFile()
      {
        // A null ctd1 marks the first call; after it, the singletons and the queue are not fetched
        // or created again.
        if (ctd1 == null) {
          ctd1 = CTD1.Instance;
          flbb1 = FLBB1.Instance;
          msc1 = MSC1.Instance;
          optode1 = Optode1.Instance;
          radiometer1 = Radiometer1.Instance;

          _fileQ = new FileQueue ();
        }

        // Closing first lets the previous file receive its GPS line and footer before the footer
        // buffer is reset below.
        closeMsgFile();
        // Each file's footer starts with this heading and column row; lines from appendToMsgFooter
        // follow them until the file is closed.
        msgFileFooter.Clear();
        msgFileFooter.Append ("$ Profile details\r\n");
        msgFileFooter.Append ("$ Date Time\tComment\tPres (dBar)\tBel Pos (mm)\tBus Volt\tBus Cur (mA)\r\n");

        cpData.Clear();
        cpData.Append ("$ CP Data\r\n");

        msgFileName.Clear();
        // The name is EngrLogger.fileNameBase plus .msg, the same base that the .log file uses.
        msgFileName.Append (EngrLogger.fileNameBase);
        msgFileName.Append (".msg");
        try {
          msgFile = new FileStream (msgFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
          // A stream that cannot write is handled like a failed open: the catch logs it and sets
          // SV.ForceRecoveryMode.
          if (!msgFileOpen) throw new Exception ("File Open Error");
        } catch {
          EngrLogger.writeToColumns ("Error opening .msg File");
          SV.ForceRecoveryMode = true;
        }
      }


/********************************/
      public static void closeMsgFile()
      {
        // Returns without writing when there is no writable stream, so a second call, or a call
        // before any open, adds nothing.
        if (!msgFileOpen) return;

        // The current GPS line, framed by CRLFs, goes in just before the footer, so the file keeps
        // the last fix given to updateLatLon.
        msgFile.Write (CRLF, 0, CRLF.Length);
        msgFile.Write (Encoding.UTF8.GetBytes (gpsPositionSB.ToString()), 0, gpsPositionSB.Length);
        msgFile.Write (CRLF, 0, CRLF.Length);

        writeMsgFooter();

        EngrLogger.writeToColumns ("Closing .msg File");
        msgFile.Close();
      }


/********************************/
      internal static bool logFileOpen
      { 
        // False when no stream was made; CanWrite also becomes false once the stream is closed, so
        // a closed file reports as not open.
        get { 
          if (logFile == null) return false;
          else return logFile.CanWrite;
        }
      }


      private static bool msgFileOpen
      { 
        get { 
          if (msgFile == null) return false;
          else return msgFile.CanWrite;
        }
      }

      public static void openNewLogFile()
      {
        if (logFileOpen)  closeLogFile();

        logFileName.Clear();
        logFileName.Append (EngrLogger.fileNameBase);
        logFileName.Append (".log");
        try {
          logFile = new FileStream (logFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
          // Unlike a failure on the .msg file, a failure here is only logged; recovery mode is not
          // forced.
          if (!logFileOpen) {
            sbTemp.Clear();
            sbTemp.Append ("Error opening log file");
            EngrLogger.writeToColumns (sbTemp);
          }
        } catch {
            EngrLogger.writeToColumns ("Error opening .log File");
        }
      }

      /*************/

      public static void closeLogFile()
      {
        if (logFile == null) return;
        if (!logFileOpen) return;

        EngrLogger.writeToColumns ("Closing .log File");
        logFile.Close();
      }


/********************************/
      public static void appendToMsgFooter (StringBuilder newLine)
      {
        // Footer lines go in as given, plus CRLF and without the $ prefix that header lines get.
        // They reach the file only when closeMsgFile calls writeMsgFooter.
        msgFileFooter.Append (newLine);
        msgFileFooter.Append ("\r\n");
      }


/********************************/
      private static void writeMsgFooter()
      {
        // Called only from closeMsgFile, after the GPS line; the footer is not cleared here but is
        // restarted by openNewMsgFile.
        EngrLogger.writeToColumns ("Writing Footer to msg File");
        msgFile.Write (Encoding.UTF8.GetBytes (msgFileFooter.ToString()), 0, msgFileFooter.Length);
        msgFile.Flush();
      }


/********************************/
      public static void appendToMsgHeader (StringBuilder newLine)
      {
        // Each line gets the "$ " comment prefix. Nothing reaches the file until writeMsgHeader
        // runs, which then clears the lines, so each file holds only its own.
        msgFileHeader.Append ("$ ");
        msgFileHeader.Append (newLine);
        msgFileHeader.Append ("\r\n");
      }

      /*************/

      public static void writeMsgHeader()
      {
        // Order matters: the buffered header lines go first, then the colNames title row, so the
        // data rows from writeSample land under the titles.
        EngrLogger.writeToColumns ("Writing Header to msg File");
        msgFile.Write (Encoding.UTF8.GetBytes (msgFileHeader.ToString()), 0, msgFileHeader.Length);
        msgFileHeader.Clear();
        msgFile.Write (colNames, 0, colNames.Length);
        msgFile.Flush();
      }

      /*************/

      public static void appendCPData (byte[] inBytes)
      {
        // The decoded bytes are added to cpData as given, so the caller supplies any tabs and line
        // ending; a copy with tabs turned into commas goes to the engineering log.
        sbTemp.Clear();
        sbTemp.Append (Encoding.UTF8.GetChars (inBytes));
        cpData.Append (sbTemp);

        sbTemp.Clear();
        sbTemp.Append ("Appending CP Data: ");
        sbTemp.Append (Encoding.UTF8.GetChars (inBytes));
        EngrLogger.writeToColumns (sbTemp.Replace ('\t', ','));
      }

      /*************/

      public static void writeCPData()
      {
        EngrLogger.writeToColumns ("Writing CP data to msg File");
        // The end marker goes through appendCPData so it is logged too. cpData is cleared only by
        // openNewMsgFile, so everything gathered since then is written.
        appendCPData (Encoding.UTF8.GetBytes ("$ End of CP data\r\n"));

        msgFile.Write (Encoding.UTF8.GetBytes (cpData.ToString()), 0, cpData.Length);
        msgFile.Flush();
      }

/********************************/
      public static bool sampling (Instruments instr)
      {
        // True when any bit of instr is in the mask, so sampling (Instruments.Ph |
        // Instruments.NO3) is true if either one is requested.
        return ((instr & instrumentsToSample) != Instruments.None);
      }


/********************************/
      public static bool posted (Instruments instr)
      {
        return ((instr & instrumentsPosted) != Instruments.None);
      }


/********************************/
      private static bool shouldPost (Instruments instr)
      {
        return ((((uint) instr) & ((uint) instrumentsToSample)) > 0) && !posted (instr);
      }


      /*************/

     // The instrumentsToSample flags will NOT have CTD for the first sample of a profile, so the pH,
     // NO3, and OCR will not get anything at that time.  This is because it takes a very long time for the
     // CTD to return (and the others) and this is better left for the following ProfileState which is
     // Hold.
      public static void startNewSampleCycle (Instruments instrumentsList)
      {
       // only states for CurrentPosition or CurrentProfile happen at the interval epoch
      if ((SV.CurrentState != CPFStates.AscendingAnchor)
        && (SV.CurrentState != CPFStates.AscendingPark)
        && (SV.CurrentState != CPFStates.Ascending)
        && (SV.CurrentState != CPFStates.AscendingInitial))
        return;

       // logic for if things are waiting when we come back again too soon.
        if (instrumentsPosted != Instruments.None) {   
          // If any reply from the previous cycle is still unwritten, that row is flushed first;
          // writeSample also clears both masks.
          EngrLogger.writeToColumns ("SciLogger is writing previous sample before starting new one");
          writeSample();
        }

        instrumentsToSample = instrumentsList;
        instrumentsPosted = Instruments.None;
        EngrLogger.writeToColumns ("Starting New SciLogger Sample Cycle");

          startStateSB.Clear();
        if (SV.CurrentState == CPFStates.AscendingAnchor) startStateSB.Append ("Anchor pt: ");
        else if (SV.CurrentState == CPFStates.AscendingPark) startStateSB.Append ("Park pt: ");
        else if (SV.CurrentState == CPFStates.AscendingInitial) startStateSB.Append ("Surface pt: ");
        else if (SV.CurrentState == CPFStates.Ascending) startStateSB.Append ("Ascend pt: ");
        else if (SV.CurrentState == CPFStates.Descending) startStateSB.Append ("Descend pt: ");
        else startStateSB.Append ("Other state: ");

     // Special case for CTD in case we bypassed CP loop and aren't in CP mode so CTD isn't running.
     // Because PTS send is interrepement driven we wait and send PTS when it's almost time to send the next interrogator which happens to be
     //   CTD and what we are doing now.
     //   Sending PTS causes CTD to stop sending PTS so we have to send CRLF to get it running
     //   Sending PTS takes a while to get data so we wait.
        if (sampling (Instruments.Ctd)) {
          // Three NaN placeholders, one each for the pressure, temperature and salinity columns,
          // which stay if no CTD reply arrives.
          ctdSB.Clear();
          ctdSB.Append ("NaN\tNaN\tNaN");
          if (!SV.InCPMode) {   // no interrupt driven profiling is running
            ctd1.sendCRLF();
            Thread.Sleep (1000);

            if (SV.CurrentState == CPFStates.AscendingInitial) {   // sendFastPressure instead of sendPTS only 
              EngrLogger.writeToColumns ("Sci Logger sending FastPressure to CTD");
              ctd1.sendFastPressure();
            } else {
              EngrLogger.writeToColumns ("Sci Logger sending PTS to CTD");
              ctd1.sendPTS();
            }
            // no need to empty out lines which may still be in buffer as PTS or FastPressure new pauses, purging the already queued samples.
          }
        }

        if (sampling (Instruments.Optode)) {
          optodeSB.Clear();
          // Three placeholders for the Topt, TPhase and RPhase columns.
          optodeSB.Append ("NaN\tNaN\tNaN");
          EngrLogger.writeToColumns ("Sci Logger sending sample Optode");
          optode1.doSample();
        }

        // pH and NO3 are not triggered here. Each gets one NaN column, and the wait flags let the
        // CTD reply in postSample start their sequence.
        if (sampling (Instruments.Ph) || sampling (Instruments.NO3)) {
          phSB.Clear();
          phSB.Append ("NaN");
          no3SB.Clear();
          no3SB.Append ("NaN");

         // Let's not start getting PH or NO3 until we know that AQ1 and S41 are connected
          waitForCTDThenGetPH = true;
          waitForCTDThenGetNO3 = true;
          EngrLogger.writeToColumns ("Sci Logger set wait for CTD then sample pH and NO3 true");
        } else {
          waitForCTDThenGetPH = false;
          waitForCTDThenGetNO3 = false;
        }

        if (sampling (Instruments.Flbb)) {
          flbbSB.Clear();
          // Three placeholders for the FSig, BbSig and TSig columns.
          flbbSB.Append ("NaN\tNaN\tNaN");
          EngrLogger.writeToColumns ("Sci Logger sending sample FLBB");
          flbb1.sendRunCmd();
        }

        if (sampling (Instruments.Radiometer)) {
          radiometerSB.Clear();
          // Four placeholders for OCR channels 1 to 4.
          radiometerSB.Append ("NaN\tNaN\tNaN\tNaN");
          EngrLogger.writeToColumns ("Sci Logger sending sample Radiometer");
          radiometer1.sendPollSample();
        }

     // run FLBB as close to same time as CTD and optode etc as possible, because UpDn off by 1 .5
     // error shows up in ERROR: condP - downP offset large    for S44 column diff (UpProfMean - DownProfMean).
        sampleStartTimeStamp.Clear();
        sampleStartTimeStamp.Append (DateTime.Now.ToString ("yyyy-MMM-ddTHH:mm:ssZ"));
      }

/********************************/
      public static void endSampleCycle()
      {
        EngrLogger.writeToColumns ("Ending SciLogger Sample Cycle");

        // Writes only if a cycle is active, then clears the masks and the pH and NO3 wait flags so
        // the next cycle starts empty.
        if (instrumentsToSample != Instruments.None) {
          EngrLogger.writeToColumns ("SciLogger endSampleCycle is writing samples");
          writeSample();
        }
        instrumentsToSample = Instruments.None;
        instrumentsPosted = Instruments.None;
        waitForCTDThenGetPH = false;
        waitForCTDThenGetNO3 = false;
      }


      /*************/

      public static void writeSample()
      {
        // Outside these states the method returns at once and leaves both masks and the missed
        // counters unchanged.
        if ((SV.CurrentState != CPFStates.AscendingAnchor)
            && (SV.CurrentState != CPFStates.AscendingPark)
            && (SV.CurrentState != CPFStates.AscendingInitial)
            && (SV.CurrentState != CPFStates.Ascending)
            && (SV.CurrentState != CPFStates.Descending))
        return;

        sbTemp.Clear();
        // Columns follow the colNames order: label, time, CTD, optode, pH, NO3, FLBB, radiometer.
        // For example, an optode that never replied still fills its three columns with NaN, tab,
        // NaN, tab, NaN, so the row keeps its width.
        sbTemp.Append (startStateSB).Append ((char) tab);
        sbTemp.Append (sampleStartTimeStamp).Append ((char) tab);
        sbTemp.Append (ctdSB).Append ((char) tab);
        sbTemp.Append (optodeSB).Append ((char) tab);
        sbTemp.Append (phSB).Append ((char) tab);
        sbTemp.Append (no3SB).Append ((char) tab);
        sbTemp.Append (flbbSB).Append ((char) tab);
        sbTemp.Append (radiometerSB);
        sbTemp.Append ("\r\n");

        // Flushed after every row, so each row is pushed out as soon as it is written.
        msgFile.Write (Encoding.UTF8.GetBytes (sbTemp.ToString()), 0, sbTemp.Length);
        msgFile.Flush();

        sbTemp2.Clear();
        sbTemp2.Append (sbTemp);
        sbTemp.Clear();
        sbTemp.Append ("Wrote to msg file: ");
        sbTemp.Append (sbTemp2);
        EngrLogger.writeToColumns (sbTemp.Replace ('\t', ','));

     // mark errors if some were not received
        if (sampling (Instruments.Ctd)  && !posted (Instruments.Ctd))
          {missedCTD++;  sbTemp.Clear(); sbTemp.Append ("ERROR: Missed CTD message "); sbTemp.Append (missedCTD); EngrLogger.writeToColumns (sbTemp);}
        // Each requested instrument that did not post, here and in the CTD check above, adds one
        // to its own counter and logs the running total.
        if (sampling (Instruments.Optode) && !posted (Instruments.Optode))
          {missedOptode++;  sbTemp.Clear(); sbTemp.Append ("ERROR: Missed Optode message "); sbTemp.Append (missedOptode); EngrLogger.writeToColumns (sbTemp);}
        if (sampling (Instruments.Ph) && !posted (Instruments.Ph))
          {missedPH++;  sbTemp.Clear(); sbTemp.Append ("ERROR: Missed PH message "); sbTemp.Append (missedPH); EngrLogger.writeToColumns (sbTemp);}
        if (sampling (Instruments.NO3) && !posted (Instruments.NO3))
          {missedNO3++; sbTemp.Clear(); sbTemp.Append ("ERROR: Missed NO3 message "); sbTemp.Append (missedNO3); EngrLogger.writeToColumns (sbTemp);}
        if (sampling (Instruments.Flbb) && !posted (Instruments.Flbb))
          {missedFLBB++; sbTemp.Clear(); sbTemp.Append ("ERROR: Missed FLBB message "); sbTemp.Append (missedFLBB); EngrLogger.writeToColumns (sbTemp);}
        if (sampling (Instruments.Radiometer) && !posted (Instruments.Radiometer))
          {missedOCR++;  sbTemp.Clear(); sbTemp.Append ("ERROR: Missed OCR message "); sbTemp.Append (missedOCR); EngrLogger.writeToColumns (sbTemp);}
        // Clearing both masks keeps endSampleCycle and the next startNewSampleCycle from writing
        // this row a second time.
        instrumentsToSample = Instruments.None;
        instrumentsPosted = Instruments.None;
      }


      public static void setCTDValues (SBE41CTD.PTSRecord ptsRecord)
      {
        // Only stores the values as floats. They are forwarded to MSC1 when the next CTD reply is
        // posted, so this call has to come before postSample for the CTD.
        postedCTDPressure 		= (float) ptsRecord.pressure;
        postedCTDTemperature 	= (float) ptsRecord.temperature;
        postedCTDSalinity		  = (float) ptsRecord.salinity;
        postedCTDTimestamp		= ptsRecord.timeStamp;
      }
      /*************/

      public static void postSample (Instruments sample, byte[] sampleBytes)
      {
        // Each case replaces that instrument's column group and sets its posted bit. The switch
        // matches exact values, so None, a combined mask or a reserved bit reaches the default and
        // throws.
        switch (sample) {
          case Instruments.Ctd:
            if (waitForCTDThenGetNO3) {
              EngrLogger.writeToColumns ("SciLogger: Setting get NO3 true");
              waitForCTDThenGetNO3 = false;
            }

            if (waitForCTDThenGetPH) {
              EngrLogger.writeToColumns ("SciLogger: Setting get PH true");
              waitForCTDThenGetPH = false;
            }

            if (sampling (Instruments.Ph) || sampling (Instruments.NO3)) {
              EngrLogger.writeToColumns ("SciLogger: Setting MSC CTD values");
              // Forwards the values last stored by setCTDValues, not the bytes of this reply, with
              // the timestamp turned into POSIX time, then starts and sequences the pH and NO3
              // samples.
              msc1.SetCTDValues (Utils.dateTimeToPosixTime (postedCTDTimestamp), postedCTDTemperature,
                                 postedCTDSalinity, postedCTDPressure);
              EngrLogger.writeToColumns ("SciLogger: Starting PHandNO3 sequence");
              msc1.startPHandNO3SampleSequence();
              msc1.SequencePHandNO3Samples();
            }


            ctdSB.Clear();
            // The CTD reply text is stored whole and replaces the NaN placeholders.
            ctdSB.Append (Encoding.UTF8.GetChars (sampleBytes));
            instrumentsPosted |= Instruments.Ctd;
            break;


          case Instruments.Flbb:
            flbbSB.Clear();

            sbTemp.Clear();
            sbTemp.Append (Encoding.UTF8.GetChars (sampleBytes));
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              // Fields 3, 5 and 6 are taken with Utils.getField, and only success on the first
              // sets the posted bit. A later failure leaves its column empty: a failed field 5
              // gives field 3, two tabs, then field 6.
              Utils.getField (sampleBytes, 44, 3, ref returnBytes);
              flbbSB.Append (Encoding.UTF8.GetChars (returnBytes));
              instrumentsPosted |= Instruments.Flbb;
            } catch {EngrLogger.writeToColumns ("Error parsing flbb Topt");}

     // we don't need to do the split by tab here, as CSV for ExcelSQL collector will do it fine
            flbbSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 5, ref returnBytes);
              flbbSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing flbb TCPhase");}

            flbbSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 6, ref returnBytes);
              flbbSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing flbb TCPhase");}
            break;


          case Instruments.NO3:
            no3SB.Clear();
            no3SB.Append (Encoding.UTF8.GetChars (sampleBytes));
            instrumentsPosted |= Instruments.NO3;
            break;


          case Instruments.Radiometer:
            radiometerSB.Clear();

            sbTemp.Clear();
            sbTemp.Append (Encoding.UTF8.GetChars (sampleBytes));
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              // Fields 1 to 4 fill the four OCR columns; as with FLBB, only success on the first
              // field sets the posted bit.
              Utils.getField (sampleBytes, 44, 1, ref returnBytes);
              radiometerSB.Append (Encoding.UTF8.GetChars (returnBytes));
              instrumentsPosted |= Instruments.Radiometer;
            } catch {EngrLogger.writeToColumns ("Error parsing ocr Ch1");}

            radiometerSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 2, ref returnBytes);
              radiometerSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing ocr Ch2");}

            radiometerSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 3, ref returnBytes);
              radiometerSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing ocr Ch3");}

            radiometerSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 4, ref returnBytes);
              radiometerSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing ocr Ch4");}
            break;


          case Instruments.Optode:
            optodeSB.Clear();

            sbTemp.Clear();
            sbTemp.Append (Encoding.UTF8.GetChars (sampleBytes));
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              // Fields 3, 5 and 7 fill the three optode columns, and only field 3 decides whether
              // the optode counts as posted.
              Utils.getField (sampleBytes, 44, 3, ref returnBytes);
              optodeSB.Append (Encoding.UTF8.GetChars (returnBytes));
              instrumentsPosted |= Instruments.Optode;
            } catch {EngrLogger.writeToColumns ("Error parsing optode Topt");}

            optodeSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 5, ref returnBytes);
              optodeSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing optode TCPhase");}

            optodeSB.Append ((char) tab);
            try {
              Array.Clear (returnBytes, 0, returnBytes.Length);
              Utils.getField (sampleBytes, 44, 7, ref returnBytes);
              optodeSB.Append (Encoding.UTF8.GetChars (returnBytes));
            } catch {EngrLogger.writeToColumns ("Error parsing optode C2RPhase");}
            break;


          case Instruments.Ph:
            phSB.Clear();
            phSB.Append (Encoding.UTF8.GetChars (sampleBytes));
            instrumentsPosted |= Instruments.Ph;
            break;


          default:
            throw new Exception ("Unknown sample type sent");
        }


        // Writes as soon as the posted mask equals the requested mask. With Ctd | Optode (3)
        // requested, a CTD post gives 1 and the optode post gives 3, which writes. A reply from an
        // instrument that was not requested adds a bit that keeps the masks unequal.
        if (instrumentsToSample == instrumentsPosted) {
          EngrLogger.writeToColumns ("Everything posted, writing sample");
          writeSample();
        }
      }


      /*************/

       // timeout limited to pHendNO3WaitSpan
      public static int isPHandNO3Done()
      {
        // Polls for the pH and NO3 replies, and the first call after a reset starts the clock. It
        // returns 1 once both are posted, -1 once more than isDoneWaitSpan has passed, and 0
        // otherwise. Both 1 and -1 reset firstCheck.
        if (firstCheck) {
          isDoneStartTime = Utility.GetMachineTime();
          firstCheck = false;
          EngrLogger.writeToColumns ("SciLogger isPHandNO3Done: first check");
        }

        if (posted (Instruments.Ph) && posted (Instruments.NO3)) {
          firstCheck = true;
          EngrLogger.writeToColumns ("SciLogger isPHandN03Done: got PH and NO3");
          return 1;
        } else if (Utility.GetMachineTime() - isDoneStartTime > isDoneWaitSpan) {
          EngrLogger.writeToColumns ("SciLogger isPHandNO3Done: timed out");
          firstCheck = true;
          return -1;
        } else 
          return 0;
      }


      /// <summary>
      /// Unlike appendToMsgHeader, this writes and flushes the comment at once with the $ prefix,
      /// so the .msg file must already be open.
      /// </summary>
      public static void writeMsgComment (StringBuilder inComment)
      {
        sbTemp.Clear();
        sbTemp.Append ("$ ");
        sbTemp.Append (inComment);
        sbTemp.Append ("\r\n");
        msgFile.Write (Encoding.UTF8.GetBytes (sbTemp.ToString()), 0, sbTemp.Length);
        msgFile.Flush();
      }

      /*************/

      public static void writeToLog (StringBuilder inLine)
      {
        // Needs an open .log file; each line gets CRLF and is flushed immediately.
        sbTemp.Clear();
        sbTemp.Append (inLine);
        sbTemp.Append ("\r\n");
        logFile.Write (Encoding.UTF8.GetBytes (sbTemp.ToString()), 0, sbTemp.Length);
        logFile.Flush();
      }

      /*************/

      public static void printLastMsgFile()
      {
        bool temporaryClose;
        // Closing an open file writes its GPS line and footer, so printing in the middle of a
        // profile also adds those to the file before it is read.
        if (msgFileOpen) {
          closeMsgFile();
          temporaryClose = true;
        } else 
          temporaryClose = false;

        StreamReader sr = new StreamReader (msgFileName.ToString());
        string s;
        while ((s = sr.ReadLine()) != null)
          Debug.Print (s);
        sr.Close();

        // Only a file that was open before is reopened, and in Append mode, so later rows land
        // after the footer just written.
        if (temporaryClose) 
          msgFile = new FileStream (msgFileName.ToString(), FileMode.Append, FileAccess.Write);
      }

      /*************/

      public static void EnqueueFileForXfer (string name)
      {
       // update SU queue so data continues to flow from us 
        _qRecord.byteArray = Encoding.UTF8.GetBytes (name);
        // The record's bytes are set to the UTF-8 name and Update is called before it is enqueued;
        // _fileQ must already exist from openNewMsgFile.
        _qRecord.Update();
        _fileQ.Enqueue (_qRecord);

        sbTemp.Clear().Append ("Enqueueing File for Transfer: ").Append (name);
        EngrLogger.writeToColumns (sbTemp);
      }
        
      public static QRecord DequeueLastFileClosed
      {get {return _fileQ.Dequeue();}}

      /************************/
      // In order for Utils.getField to work reliably I need to know the number
      // of ,'s in the record.  This way if a field is missing I can tell, because the number
      // of ,'s will be less than what we EXPECT, regardless of whether a data line is returned.
      private static bool numberOfCharsInByteArray (int n, char testChar, byte[] byteArray)
      {
        int count = 0;
        int fromIndex = -1;
        for (int i = 0; i < n; i++) {
          fromIndex = Array.IndexOf (byteArray, (byte) testChar, fromIndex + 1);
          if (fromIndex < 0)
            break;

          count++;
        }
        if (count >= n)
          return true;
        else
          return false;
      }


      public static void updateLatLon (GPSPosition position)
      {
        // Rebuilds the GPS line as longitude, latitude, fix time and TTFF, each followed by a tab;
        // only the last call before closeMsgFile reaches the .msg file.
        gpsPositionSB.Clear();
        gpsPositionSB.Append ("Lon Lat numSats gpsFixTime TTFF:\t");
        gpsPositionSB.Append (position.lonSB);
        gpsPositionSB.Append ((char) tab);
        gpsPositionSB.Append (position.latSB);
        gpsPositionSB.Append ((char) tab);
        gpsPositionSB.Append (position.gpsTimeOfFix);
        gpsPositionSB.Append ((char) tab);
        gpsPositionSB.Append (position.gpsTTFF);
        gpsPositionSB.Append ((char) tab);
      }

  }
}
