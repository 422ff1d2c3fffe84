// Stand-in for the float's sensor controller (MSC) with its nitrate (ISUS) and pH (DuraFET)
// sensors. A command has no terminator: it is what the firmware writes in one go. Each reply line
// ends with CR LF; the firmware's "ACK\n" is taken without a reply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Instruments
{
    public class Msc : Instrument
    {
        /// <summary>
        /// How long a sensor takes to sample.
        /// </summary>
        private const int sampleMilliseconds = 300;
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        private readonly Dictionary<string, string[]> held = new Dictionary<string, string[]>
        {
            { "MODE", new[] { "0" } }, { "RTC", new[] { "0" } }, { "CTD", new[] { "0", "0", "0", "0" } },
            { "FIT", new[] { "217", "240" } }, { "SPECTRA", new[] { "190", "400" } }, { "BAKE", new[] { "0" } },
        };
        private readonly Queue<string> errors = new Queue<string>();
        private readonly uint poweredAt;
        private DateTime rtcSetAt = DateTime.Now;
        private int errorCount, sampleCount;
        private uint lastErrorTime, lastSampleTime;
        private string lastSample;

        public Msc(string portName) : base(portName)
        {
            poweredAt = Clock;
        }

        /// <summary>
        /// While set, the controller answers nothing, as when it is dead or unpowered.
        /// </summary>
        public bool Silent { get; set; }

        public int AcksReceived { get; private set; }

        /// <summary>
        /// Every command received, in order, but the firmware's ACKs.
        /// </summary>
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        private uint Clock
        {
            get { return uint.Parse(held["RTC"][0]) + (uint) (DateTime.Now - rtcSetAt).TotalSeconds; }
        }

        protected override void Receive(string text)
        {
            int end;
            while ((end = text.IndexOf('\n')) >= 0)
            {
                if (text.Substring(0, end) == "ACK") AcksReceived++;
                text = text.Substring(end + 1);
            }
            if (text.Length == 0) return;
            Received.Enqueue(text);
            if (!Silent) Answer(text);
        }

        private void Answer(string command)
        {
            string[] fields = command.Split(',');
            string name = fields[0];
            string[] values;
            if (held.TryGetValue(name, out values))
            {
                if (fields.Length == 2 && fields[1] == "?")
                    Send("ACK," + name + "," + (name == "RTC" ? Clock.ToString() : string.Join(",", values)));
                else if (!valid(name, fields.Skip(1).ToArray()))
                    nak(name, "bad value");
                else
                {
                    held[name] = fields.Skip(1).ToArray();
                    if (name == "RTC") rtcSetAt = DateTime.Now;
                    Send("ACK," + command);
                }
                return;
            }
            switch (command)
            {
                case "W": Send("ACK"); break;
                case "C": Send("ACK,C,1,1"); break;
                case "Q": Send("ACK,Q,4"); break;
                case "E": Send("ACK,E," + errorCount + "," + lastErrorTime); break;
                case "P": Send("ACK,P,1,0," + poweredAt); break;
                case "S": Send("ACK,S," + sampleCount + "," + lastSampleTime); break;
                case "T": Send("ACK,T," + lastSampleTime); break;
                case "SLP": case "OFF": case "INIT": Send("ACK," + command); break;
                case "SE": Send(errors.Count > 0 ? errors.Dequeue() : "EOF"); break;
                case "SL":
                    if (lastSample == null) nak(command, "no sample");
                    else Send(lastSample);
                    break;
                case "TS":
                    string mode = held["MODE"][0];
                    if (mode == "0") { nak(command, "no sensor selected"); break; }
                    Send("ACK,TS,CMD");
                    Task.Delay(sampleMilliseconds).ContinueWith(delegate
                    {
                        sampleCount++;
                        lastSampleTime = Clock;
                        lastSample = mode == "1" ? isusSample() : duraFetSample();
                        Send("ACK,TS,DAT");
                    });
                    break;
                default: nak(name, "unknown command"); break;
            }
        }

        private static bool valid(string name, string[] values)
        {
            short first, second;
            double number;
            uint time;
            switch (name)
            {
                case "MODE": return values.Length == 1 && (values[0] == "0" || values[0] == "1" || values[0] == "2");
                case "RTC": return values.Length == 1 && uint.TryParse(values[0], out time);
                case "BAKE": return values.Length == 1 && short.TryParse(values[0], out first) && first > 0;
                case "CTD":
                    return values.Length == 4 && uint.TryParse(values[0], out time)
                        && values.Skip(1).All(v => double.TryParse(v, NumberStyles.Float, invariant, out number));
                default:
                    return values.Length == 2 && short.TryParse(values[0], out first) && short.TryParse(values[1], out second) && first < second;
            }
        }

        private void nak(string name, string reason)
        {
            errorCount++;
            lastErrorTime = Clock;
            errors.Enqueue("E," + lastErrorTime + "," + name + "," + reason);
            Send("NAK," + name + "," + reason);
        }

        private double ctd(int field)
        {
            return double.Parse(held["CTD"][field], invariant);
        }

        /// <summary>
        /// Sample number, "A" and the serial, time, the CTD's temperature, salinity and pressure,
        /// 14 spectrum counts, then nitrate, from the pressure, in field 20, the fit's RMS error and the fit window.
        /// </summary>
        private string isusSample()
        {
            List<string> fields = new List<string> { "0x" + sampleCount.ToString("X4"), "A0123", lastSampleTime.ToString(), held["CTD"][1], held["CTD"][2], held["CTD"][3] };
            for (int i = 0; i < 14; i++) fields.Add((12000 + 250 * i - 4 * ctd(3)).ToString("F0", invariant));
            fields.Add((2 + 0.035 * ctd(3)).ToString("F4", invariant));
            fields.Add("0.0012");
            fields.AddRange(held["FIT"]);
            return string.Join(",", fields);
        }

        /// <summary>
        /// Sample number, "pH", time, the CTD's temperature, salinity and pressure, 8 diagnostics,
        /// then the pH cell's volts, from the pressure, in field 14 and two more diagnostics.
        /// </summary>
        private string duraFetSample()
        {
            List<string> fields = new List<string> { "0x" + sampleCount.ToString("X4"), "pH", lastSampleTime.ToString(), held["CTD"][1], held["CTD"][2], held["CTD"][3] };
            for (int i = 0; i < 8; i++) fields.Add((0.5 + 0.1 * i).ToString("F3", invariant));
            fields.Add((-0.98 + 0.00001 * ctd(3)).ToString("F6", invariant));
            fields.Add("12.01");
            fields.Add("0.000021");
            return string.Join(",", fields);
        }
    }
}
