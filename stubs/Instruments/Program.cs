// Stand-in for the float's five instruments, each on a pseudo-terminal linked in the current
// folder: COM1 CTD, COM2 MSC, COM3 FLBB, COM4 radiometer, COM6 optode. It runs until stopped; given
// a command, it runs that command once the ports exist and ends when it ends.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Instruments
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Instrument[] all = { new Ctd("COM1"), new Msc("COM2"), new Flbb("COM3"), new Radiometer("COM4"), new Optode("COM6") };
            Console.WriteLine("Instruments on COM1 (CTD), COM2 (MSC), COM3 (FLBB), COM4 (radiometer), COM6 (optode)");
            if (args.Length == 0)
            {
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            Process command = Process.Start(new ProcessStartInfo(args[0], args.Skip(1)) { UseShellExecute = false });
            command.WaitForExit();
            foreach (Instrument instrument in all) instrument.Dispose();
            return command.ExitCode;
        }
    }
}
