/*
 * Runs one profile from start to end. It opens the log and message files under a name stamped with
 * the start time, then brings up the optode and MSC. It samples at park, on the ascent and at the
 * surface, then closes the files and powers down. Progress depends on MessageQueue.processQ being
 * called in every loop, since that is where instrument replies reach their drivers.
 */
using System;
using System.IO;
using System.Threading;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The start: one profile, sampled at park, on the ascent and at the surface.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            SDStorage sd = SDStorage.Instance;
            EngrLogger.fileNameBase = Path.Combine("SD", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            SciLogger.openNewLogFile();
            SciLogger.openNewMsgFile();
            SciLogger.writeMsgHeader();

            Optode1.Instance.init();
            MSC1.Instance.powerUp();
            int initResult;
            // Initialisation is retried every 10 ms until SequenceInitializeProfile returns
            // nonzero, with no time limit.
            do
            {
                MessageQueue.Instance.processQ();
                initResult = MSC1.Instance.SequenceInitializeProfile();
                Thread.Sleep(10);
            } while (initResult == 0);

            foreach (CPFStates state in new[] { CPFStates.AscendingPark, CPFStates.Ascending, CPFStates.AscendingInitial })
            {
                SV.CurrentState = state;
                SciLogger.startNewSampleCycle(SciLogger.Instruments.AllInstruments);
                // Each state's cycle ends when every instrument has posted or after one minute,
                // whichever comes first. endSampleCycle then closes it.
                DateTime giveUp = DateTime.Now.AddMinutes(1);
                while (SciLogger.sampling(SciLogger.Instruments.AllInstruments) && DateTime.Now < giveUp)
                {
                    MessageQueue.Instance.processQ();
                    MSC1.Instance.SequencePHandNO3Samples();
                    Thread.Sleep(10);
                }
                SciLogger.endSampleCycle();
            }

            SciLogger.closeMsgFile();
            SciLogger.EnqueueFileForXfer(EngrLogger.fileNameBase + ".msg");
            Optode1.Instance.powerDown();
            MSC1.Instance.powerDown();
            SciLogger.closeLogFile();
            SciLogger.printLastMsgFile();
        }
    }
}
