// Stand-ins for the float's CTD, oxygen optode, FLBB and radiometer: each answers the commands the
// firmware's drivers send, with values that move from one request to the next.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Instruments
{
    /// <summary>
    /// The CTD: a line end gives the prompt, "PTS" pressure, temperature and salinity, "FP" the
    /// pressure alone. The pressure falls at each request, as on an ascent.
    /// </summary>
    public class Ctd : LineInstrument
    {
        public Ctd(string portName) : base(portName) { }

        public double Pressure { get; private set; } = 1000;

        protected override void Answer(string command)
        {
            if (command == "") { Send("S>"); return; }
            if (command != "PTS" && command != "FP") return;
            Pressure = Math.Max(0, Pressure - 7.25);
            double temperature = 4 + 0.012 * (1000 - Pressure), salinity = 34.7 - 0.0004 * (1000 - Pressure);
            Send(command == "FP"
                ? Pressure.ToString("F2", CultureInfo.InvariantCulture)
                : string.Format(CultureInfo.InvariantCulture, "{0,7:F2}, {1:F4}, {2:F4}", Pressure, temperature, salinity));
        }
    }

    /// <summary>
    /// The optode: "Set Name(value)" and "Save" are echoed, "Do Sample" gives a tab-separated
    /// sample and "get all" the settings held.
    /// </summary>
    public class Optode : LineInstrument
    {
        private const string serial = "1234";
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private int samples;

        public Optode(string portName) : base(portName) { }

        protected override void Answer(string command)
        {
            if (command.StartsWith("Set ") && command.EndsWith(")") && command.Contains("("))
            {
                int open = command.IndexOf('(');
                settings[command.Substring(4, open - 4)] = command.Substring(open + 1, command.Length - open - 2);
                Send("#" + command);
            }
            else if (command == "Save") Send("#Save");
            else if (command == "get all")
                foreach (KeyValuePair<string, string> setting in settings)
                    Send(setting.Key + "\t4330\t" + serial + "\t" + setting.Value);
            else if (command == "Do Sample")
            {
                samples++;
                double temperature = 4 + 0.05 * samples, tcPhase = 30 + 0.1 * samples;
                Send(string.Format(CultureInfo.InvariantCulture, "4330\t{0}\t{1:F3}\t{2:F3}\t{3:F3}\t{4:F3}\t{5:F3}\t{6:F3}\t{7:F1}\t{8:F1}\t{9:F1}",
                    serial, 250 - samples, temperature, tcPhase - 1.5, tcPhase, tcPhase + 10, tcPhase - 2, 700 - samples, 600 - samples, 500 + samples));
            }
        }
    }

    /// <summary>
    /// The FLBB: "$run" gives date, time, 695, fluorescence counts, 700, backscatter counts and
    /// thermistor counts, tab-separated.
    /// </summary>
    public class Flbb : LineInstrument
    {
        private int samples;

        public Flbb(string portName) : base(portName) { }

        protected override void Answer(string command)
        {
            if (command != "$run") return;
            samples++;
            Send(DateTime.Now.ToString("MM/dd/yy\tHH:mm:ss", CultureInfo.InvariantCulture)
                + "\t695\t" + (50 + 3 * samples) + "\t700\t" + (90 + 2 * samples) + "\t" + (540 - samples));
        }
    }

    /// <summary>
    /// The radiometer: "S" gives a header, channels 1 to 4 and a frame counter, comma-separated.
    /// </summary>
    public class Radiometer : LineInstrument
    {
        private int frame;

        public Radiometer(string portName) : base(portName) { }

        protected override void Answer(string command)
        {
            if (command != "S") return;
            frame++;
            StringBuilder reply = new StringBuilder("OCR504");
            for (int channel = 1; channel <= 4; channel++)
                reply.Append(',').Append((channel * 10.5 + frame * 0.25).ToString("F4", CultureInfo.InvariantCulture));
            Send(reply.Append(',').Append(frame).ToString());
        }
    }
}
