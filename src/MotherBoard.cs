using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// The board's switches: instrument channel power and the I2C slots, each an output line.
    /// </summary>
    public sealed class MotherBoard
    {
        public enum ChannelNames { OptodeChannel, MSCChannel }

        /// <summary>
        /// The pin driving each line: channel power lines first, then I2C slots 0 to 6. The board's
        /// pin assignment is not known here.
        /// </summary>
        private static readonly Cpu.Pin[] pins =
        {
            Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE,
            Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE, Cpu.Pin.GPIO_NONE
        };

        private const int firstI2CSlot = 2;
        private static MotherBoard instance;
        private readonly OutputPort[] lines = new OutputPort[pins.Length];

        private MotherBoard()
        {
            for (int i = 0; i < pins.Length; i++) lines[i] = new OutputPort(pins[i], false);
        }

        public static MotherBoard Instance
        {
            get { return instance ?? (instance = new MotherBoard()); }
        }

        public void EnableChannelPower(ChannelNames channel) { lines[(int) channel].Write(true); }

        public void DisableChannelPower(ChannelNames channel) { lines[(int) channel].Write(false); }

        public void EnableI2CPort(int slot) { lines[firstI2CSlot + slot].Write(true); }

        public void DisableI2CPort(int slot) { lines[firstI2CSlot + slot].Write(false); }
    }
}
