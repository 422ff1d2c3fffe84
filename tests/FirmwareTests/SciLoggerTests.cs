/*
 * Tests SciLogger's sample cycles, message file, log file and file-transfer queue against the
 * simulated float. A cycle started with a set of Instruments flags runs until each flagged
 * instrument posts. Its row is read back from the message file through Float.Row by its label,
 * such as "Park pt". Reserved1 is added where a row must stay open, since it never posts. Several
 * tests start from Float.NewMsgFile so rows land in a fresh file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using gpsUBlox;
using HWModules;
using SWModules;
using Xunit;

namespace FirmwareTests
{
    [Collection("float")]
    public class SciLoggerTests
    {
        private readonly Float flt;

        public SciLoggerTests(Float flt)
        {
            this.flt = flt;
        }

        [Fact]
        public void SampleCycleOverAllInstrumentsFillsEveryColumn()
        {
            Float.NewMsgFile("cycle");
            SV.CurrentState = CPFStates.AscendingPark;
            SciLogger.startNewSampleCycle(SciLogger.Instruments.AllInstruments);
            Float.Poll(() => !SciLogger.sampling(SciLogger.Instruments.AllInstruments));

            string[] row = Float.Row("Park pt");
            // A full row has 17 columns, and every column after the first two must parse as a
            // number other than NaN.
            Assert.Equal(17, row.Length);
            Assert.All(row.Skip(2), column => Assert.False(double.IsNaN(double.Parse(column, CultureInfo.InvariantCulture))));
            // The MSC's nitrate follows from the pressure the CTD gave, so it came by way of SendCTD.
            double pressure = double.Parse(row[2], CultureInfo.InvariantCulture);
            Assert.Equal(flt.Ctd.Pressure, pressure);
            // For example, a pressure of 100 gives a nitrate of 2 + 3.5, written as 5.5000 in
            // column 9.
            Assert.Equal((2 + 0.035 * pressure).ToString("F4", CultureInfo.InvariantCulture), row[9]);
        }

        [Fact]
        public void MsgFileHoldsItsPartsInOrderAndPrints()
        {
            // The header line is added before the new file is opened, so it appears in that file's
            // header. The last check shows it is not carried into the file after.
            SciLogger.appendToMsgHeader(new StringBuilder("Float 0042"));
            Float.NewMsgFile("parts");
            SciLogger.writeMsgComment(new StringBuilder("a comment"));
            SciLogger.appendToMsgFooter(new StringBuilder("footer row"));
            SciLogger.appendCPData(Encoding.UTF8.GetBytes("12.5\t3.25\r\n"));
            SciLogger.writeCPData();
            GPSPosition fix = new GPSPosition();
            fix.lonSB.Append("-120.967");
            fix.latSB.Append("33.937");
            fix.gpsTimeOfFix.Append("2016-06-14T19:32:29Z");
            fix.gpsTTFF = 42;
            SciLogger.updateLatLon(fix);
            string printed = Float.Printed(SciLogger.printLastMsgFile);
            SciLogger.closeMsgFile();

            string[] expected = { "$ Float 0042", "$ Comment\tDate Time\tpres (dBar)", "$ a comment", "$ CP Data", "12.5\t3.25", "$ End of CP data",
                                  "Lon Lat numSats gpsFixTime TTFF:\t-120.967\t33.937\t2016-06-14T19:32:29Z\t42", "$ Profile details", "footer row" };
            string file = File.ReadAllText(Float.MsgFileName);
            // Each part must be found at or after the end of the previous one, which checks order
            // as well as presence.
            int at = 0;
            foreach (string part in expected)
            {
                int found = file.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= at, part);
                at = found + part.Length;
            }
            Assert.Contains("Lon Lat numSats gpsFixTime TTFF:\t-120.967", printed);
            Assert.Contains("footer row", printed);

            Float.NewMsgFile("next");
            SciLogger.closeMsgFile();
            Assert.DoesNotContain("Float 0042", File.ReadAllText(Float.MsgFileName));
        }

        [Fact]
        public void LogFileHoldsTheEngineeringRowsWhileOpen()
        {
            SciLogger.openNewLogFile();
            EngrLogger.writeToColumns(EngrLogger.ColumnNums.comment, "first", EngrLogger.ColumnNums.pressure, 12.5);
            EngrLogger.Comment(Encoding.UTF8.GetBytes("second\r\0tail"));
            SciLogger.closeLogFile();
            EngrLogger.writeToColumns("after closing");

            string[] log = File.ReadAllLines(EngrLogger.fileNameBase + ".log");
            string[] first = Array.Find(log, l => l.Contains("first")).Split('\t');
            // Skip(1) drops the first column. The rest are state, comment, pressure and a trailing
            // empty column.
            Assert.Equal(new[] { SV.CurrentState.ToString(), "first", "12.5", "" }, first.Skip(1));
            // Nothing from the carriage return on reaches the log, so "tail" is absent.
            Assert.Contains(log, l => l.EndsWith("\tsecond\t\t"));
            Assert.Contains(log, l => l.Contains("Closing .log File"));
            Assert.DoesNotContain(log, l => l.Contains("after closing"));
        }

        [Fact]
        public void FileQueueGivesBackTheNamesInOrder()
        {
            SciLogger.EnqueueFileForXfer("SD/one.msg");
            SciLogger.EnqueueFileForXfer("SD/two.msg");

            // Names come back in the order they were queued, and an empty queue gives a null
            // byteArray.
            Assert.Equal("SD/one.msg", Encoding.UTF8.GetString(SciLogger.DequeueLastFileClosed.byteArray));
            Assert.Equal("SD/two.msg", Encoding.UTF8.GetString(SciLogger.DequeueLastFileClosed.byteArray));
            Assert.Null(SciLogger.DequeueLastFileClosed.byteArray);
        }

        [Fact]
        public void PHAndNO3AreDoneOnceBothPost()
        {
            Float.NewMsgFile("done");
            SV.CurrentState = CPFStates.Ascending;
            // Reserved1 never posts, so the row stays open with pH and NO3 posted.
            SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd | SciLogger.Instruments.Ph | SciLogger.Instruments.NO3 | SciLogger.Instruments.Reserved1);
            // Neither pH nor NO3 has posted right after the start, so the first check gives 0.
            Assert.Equal(0, SciLogger.isPHandNO3Done());
            Float.Poll(() => SciLogger.isPHandNO3Done() == 1);
            SciLogger.endSampleCycle();
        }

        [Fact]
        public void NoCycleOutsideTheAscendingStates()
        {
            // Cycles start only in the ascending states, so in Descending the call leaves nothing
            // sampling.
            SV.CurrentState = CPFStates.Descending;
            SciLogger.startNewSampleCycle(SciLogger.Instruments.AllInstruments);
            Assert.False(SciLogger.sampling(SciLogger.Instruments.AllInstruments));
        }

        [Fact]
        public void PartialRowsAreWrittenFirstAndUnansweredInstrumentsMissed()
        {
            Float.NewMsgFile("partial");
            SV.CurrentState = CPFStates.Ascending;
            // Reserved1 never posts, so the row stays open once the others have posted.
            SciLogger.Instruments[] answering = { SciLogger.Instruments.Ctd, SciLogger.Instruments.Optode, SciLogger.Instruments.Flbb, SciLogger.Instruments.Radiometer };
            SciLogger.startNewSampleCycle(answering.Aggregate(SciLogger.Instruments.Reserved1, (all, one) => all | one));
            Float.Poll(() => answering.All(SciLogger.posted));

            // Starting a cycle while the Ascending row is still open writes that row first, as the
            // next assertion reads it before endSampleCycle.
            SV.CurrentState = CPFStates.AscendingAnchor;
            // pH is only asked for once a CTD record arrives, so without the CTD it never answers.
            SciLogger.startNewSampleCycle(SciLogger.Instruments.Ph);
            Assert.Equal(SV.Pressure.ToString("F2", CultureInfo.InvariantCulture), Float.Row("Ascend pt")[2]);
            string printed = Float.Printed(SciLogger.endSampleCycle);

            // The anchor row is written at full width with NaN for pH in column 8. Only
            // instruments in the cycle are reported missed, so CTD and NO3 are not.
            string[] row = Float.Row("Anchor pt");
            Assert.Equal(17, row.Length);
            Assert.Equal("NaN", row[8]);
            Assert.Contains("ERROR: Missed PH message", printed);
            Assert.DoesNotContain("ERROR: Missed NO3", printed);
            Assert.DoesNotContain("ERROR: Missed CTD", printed);
        }

        [Fact]
        public void PostSampleTakesSingleKnownInstrumentsOnly()
        {
            byte[] reply = Encoding.UTF8.GetBytes("1,2,3");
            // postSample takes a single flag naming a known instrument. Reserved1 or a combination
            // of flags throws.
            Assert.Throws<Exception>(() => SciLogger.postSample(SciLogger.Instruments.Reserved1, reply));
            Assert.Throws<Exception>(() => SciLogger.postSample(SciLogger.Instruments.Ph | SciLogger.Instruments.NO3, reply));
        }
    }
}
