using System.Text;

namespace gpsUBlox
{
    /// <summary>
    /// A GPS fix, as SciLogger.updateLatLon writes it.
    /// </summary>
    public class GPSPosition
    {
        public StringBuilder lonSB = new StringBuilder(16);
        public StringBuilder latSB = new StringBuilder(16);
        public StringBuilder gpsTimeOfFix = new StringBuilder(32);

        /// <summary>
        /// Seconds to the first fix.
        /// </summary>
        public int gpsTTFF;
    }
}
