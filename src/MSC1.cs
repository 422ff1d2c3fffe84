using System.IO.Ports;

namespace HWModules
{
    public sealed class MSC1 : MSC
    {
        private static MSC1 instance;

        /// <summary>
        /// COM2 at 9600 baud, 8 data bits, no parity, 1 stop bit, with 5 s read and 20 ms write
        /// timeouts.
        /// </summary>
        private MSC1() : base("MSC1", "COM2", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 0) { }

        public static MSC1 Instance
        {
            get { return instance ?? (instance = new MSC1()); }
        }
    }
}
