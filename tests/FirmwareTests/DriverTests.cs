/*
 * Exercises the instrument drivers against the simulated float shared by the "float" collection.
 * It covers the optode's settings and data lines, the CTD's full and pressure-only replies, and a
 * reply from an instrument outside the current cycle. It also covers the ADC2485 checks over a
 * simulated LTC2485 and the optode's wait for an expected reply. The tests drive static state such
 * as SV.CurrentState and the SciLogger cycle, so they rely on the collection to keep them from
 * running in parallel.
 */
using System.Globalization;
using System.Linq;
using HWModules;
using Microsoft.SPOT.Hardware;
using SWModules;
using Xunit;

namespace FirmwareTests
{
    [Collection("float")]
    public class DriverTests
    {
        private readonly Float flt;

        public DriverTests(Float flt)
        {
            this.flt = flt;
        }

        [Fact]
        public void OptodeCommandsReachItAndOnlyDataLinesPost()
        {
            Float.NewMsgFile("optode");
            SV.CurrentState = CPFStates.AscendingPark;
            // The settings lines come first; they name the optode after their first 8 bytes, so they
            // are not data.
            string printed = Float.Printed(() =>
            {
                Optode1.Instance.wakeUp();
                Optode1.Instance.getAll();
                SciLogger.startNewSampleCycle(SciLogger.Instruments.Optode);
                Float.Poll(() => !SciLogger.sampling(SciLogger.Instruments.Optode));
            });

            // The settings reply is printed, yet exactly one post must appear, and its fourth
            // comma field must match column 5 of the park row.
            Assert.Contains("Enable Text,4330,1234,no", printed);
            string[] posts = printed.Split('\n').Where(l => l.Contains("Optode post: ")).ToArray();
            Assert.Single(posts);
            Assert.Contains("Optode post: 4330,", posts[0]);
            Assert.Equal(posts[0].Split(',')[3], Float.Row("Park pt")[5]);
        }

        [Fact]
        public void CtdPostsPTSAndFastPressure()
        {
            Float.NewMsgFile("ctd");
            SV.CurrentState = CPFStates.Ascending;
            SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd);
            Float.Poll(() => !SciLogger.sampling(SciLogger.Instruments.Ctd));
            string[] row = Float.Row("Ascend pt");
            // Under Ascending the row gets temperature and salinity as well. Under
            // AscendingInitial below, only pressure is filled and the other two read NaN, as a
            // one-field reply posts.
            Assert.Equal(flt.Ctd.Pressure, SV.Pressure);
            Assert.Equal(SV.Pressure.ToString("F2", CultureInfo.InvariantCulture), row[2]);
            Assert.NotEqual("NaN", row[3]);
            Assert.NotEqual("NaN", row[4]);

            SV.CurrentState = CPFStates.AscendingInitial;
            SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd);
            Float.Poll(() => !SciLogger.sampling(SciLogger.Instruments.Ctd));
            row = Float.Row("Surface pt");
            Assert.Equal(flt.Ctd.Pressure, SV.Pressure);
            Assert.Equal(new[] { SV.Pressure.ToString("F2", CultureInfo.InvariantCulture), "NaN", "NaN" }, new[] { row[2], row[3], row[4] });
        }

        [Fact]
        public void ReplyOfAnInstrumentNotSampledIsNotPosted()
        {
            SV.CurrentState = CPFStates.Ascending;
            // Reserved1 never posts, so the cycle stays open while the FLBB, which is not in it,
            // is made to reply.
            SciLogger.startNewSampleCycle(SciLogger.Instruments.Radiometer | SciLogger.Instruments.Reserved1);
            FLBB1.Instance.sendRunCmd();
            // Waiting for the radiometer and then settling gives the FLBB's reply time to arrive
            // and be turned away.
            Float.Poll(() => SciLogger.posted(SciLogger.Instruments.Radiometer));
            Float.Settle();
            Assert.False(SciLogger.posted(SciLogger.Instruments.Flbb));
            SciLogger.endSampleCycle();
        }

        [Fact]
        public void ADC2485ReadsTheLTC2485AndRejectsBadReadings()
        {
            // The simulated LTC2485 at 0x24 answers with ConversionWord, and the first read
            // returns it unchanged as a signed int.
            LTC2485 ltc = new LTC2485(0x24) { ConversionWord = 0x40123456 };
            ADC2485 adc = new ADC2485(new I2CDevice.Configuration(0x24, 100), 1);
            Assert.Equal(0x40123456, adc.readValue());
            Assert.Equal(0x04, ltc.Mode);

            // These two words come back as int.MaxValue, the rejected-reading result. 0xBF000001
            // passes through reinterpreted as a negative int.
            ltc.ConversionWord = 0x3FFFFFFF;
            Assert.Equal(int.MaxValue, adc.readValue());
            ltc.ConversionWord = 0xC0000000;
            Assert.Equal(int.MaxValue, adc.readValue());
            ltc.ConversionWord = 0xBF000001;
            Assert.Equal(unchecked((int) 0xBF000001), adc.readValue());

            // No device answers at 0x25, which also reads as int.MaxValue.
            ADC2485 nobody = new ADC2485(new I2CDevice.Configuration(0x25, 100), 2);
            Assert.Equal(int.MaxValue, nobody.readValue());

            // A transaction that throws leaves the last reading in the shared buffer.
            new BrokenDevice(0x26);
            ADC2485 broken = new ADC2485(new I2CDevice.Configuration(0x26, 100), 3);
            Assert.Equal(int.MaxValue, broken.readValue());
        }

        /// <summary>
        /// A device whose reads always throw and whose writes do nothing.
        /// </summary>
        private class BrokenDevice : I2CBusDevice
        {
            public BrokenDevice(ushort address) : base(address) { }

            public override void Write(byte[] buffer) { }

            public override void Read(byte[] buffer) { throw new System.IO.IOException("bus error"); }
        }

        [Fact]
        public void OptodeWaitEndsOnlyOnTheExpectedReply()
        {
            // The wait stays armed for the whole test and is disarmed in finally, so later tests
            // see no pending wait.
            Aandera4330Optode.waitingForResponse = true;
            try
            {
                foreach (string expected in new[] { "#Save", "Enable Sleep" })
                {
                    // Each pass arms the wait with a new expected reply. The test expects getAll's
                    // output to match "Enable Sleep" but not "#Save", so only the second pass sets
                    // gotResponse.
                    Aandera4330Optode.gotResponse = false;
                    Aandera4330Optode.expectedResponseLength = expected.Length;
                    System.Text.Encoding.ASCII.GetBytes(expected).CopyTo(Aandera4330Optode.expectedResponse, 0);
                    Optode1.Instance.getAll();
                    Float.Settle();
                    Assert.Equal(expected == "Enable Sleep", Aandera4330Optode.gotResponse);
                }
            }
            finally { Aandera4330Optode.waitingForResponse = false; }
        }
    }
}
