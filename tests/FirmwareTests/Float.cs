using System;
using System.IO;
using System.Threading;
using HWModules;
using Instruments;
using SWModules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareTests
{
    /// <summary>
    /// The float as the start joins it, with the instruments stand-in, in a scratch folder. The
    /// drivers are singletons, so every test shares this one.
    /// </summary>
    public sealed class Float : IDisposable
    {
        public readonly Ctd Ctd;
        public readonly Msc Msc;
        private readonly Instrument[] all;

        public Float()
        {
            string scratch = Path.Combine(Path.GetTempPath(), "float-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            Directory.SetCurrentDirectory(scratch);
            Ctd = new Ctd("COM1");
            Msc = new Msc("COM2");
            all = new Instrument[] { Ctd, Msc, new Flbb("COM3"), new Radiometer("COM4"), new Optode("COM6") };
            SDStorage sd = SDStorage.Instance;
            NewMsgFile("start");
            Optode1.Instance.init();
            MSC1.Instance.powerUp();
        }

        public static string MsgFileName { get { return EngrLogger.fileNameBase + ".msg"; } }

        /// <summary>
        /// Opens a new .msg file under SD/ and writes its header.
        /// </summary>
        public static void NewMsgFile(string name)
        {
            EngrLogger.fileNameBase = Path.Combine("SD", name);
            File.Delete(MsgFileName);
            SciLogger.openNewMsgFile();
            SciLogger.writeMsgHeader();
        }

        /// <summary>
        /// Runs the program's loop until done gives true, or fails after the seconds given.
        /// </summary>
        public static void Poll(Func<bool> done, int seconds = 30)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < giveUp, "timed out");
                MessageQueue.Instance.processQ();
                MSC1.Instance.SequencePHandNO3Samples();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs the program's loop for half a second, so that every reply due has been handled.
        /// </summary>
        public static void Settle()
        {
            DateTime end = DateTime.Now.AddMilliseconds(500);
            Poll(() => DateTime.Now > end);
        }

        /// <summary>
        /// Polls a sequence until it ends, and gives its result.
        /// </summary>
        public static int Run(Func<int> sequence, int seconds = 40)
        {
            int result = 0;
            Poll(() => (result = sequence()) != 0, seconds);
            return result;
        }

        /// <summary>
        /// The columns of the .msg file's last data row that starts with the label.
        /// </summary>
        public static string[] Row(string label)
        {
            string[] lines = File.ReadAllLines(MsgFileName);
            string row = Array.FindLast(lines, l => l.StartsWith(label));
            Assert.NotNull(row);
            return row.Split('\t');
        }

        /// <summary>
        /// What the program prints while the action runs.
        /// </summary>
        public static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try { action(); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        public void Dispose()
        {
            foreach (Instrument instrument in all) instrument.Dispose();
        }
    }

    [CollectionDefinition("float")]
    public class FloatCollection : ICollectionFixture<Float> { }
}
