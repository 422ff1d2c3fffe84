// Stand-in for the board's .NET Micro Framework runtime (Microsoft.SPOT): only the members that
// the firmware calls. Debug.Print writes to the console; the machine time counts from start-up.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }
    }
}

namespace Microsoft.SPOT.IO
{
}

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        public static TimeSpan GetMachineTime()
        {
            return sinceStart.Elapsed;
        }
    }

    public static class Cpu
    {
        public enum Pin
        {
            GPIO_NONE = -1
        }
    }

    /// <summary>
    /// A digital output line. Nothing is wired to it here, so it only keeps its level.
    /// </summary>
    public class OutputPort
    {
        private bool level;

        public OutputPort(Cpu.Pin pin, bool initialState)
        {
            level = initialState;
        }

        public void Write(bool state)
        {
            level = state;
        }
    }
}
