/*
 * Tests the MSC1 driver against the simulated controller in the shared float. It covers command
 * sequences, echo checking and acknowledgement, error download, and a silent controller. Sequences
 * run through Float.Run and single commands through Wait. AcksReceived counts the acknowledgements
 * the simulation has received, so each test compares it with the count taken at its start. Silent
 * stops the simulation from answering and is always reset in a finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using HWModules;
using SWModules;
using Xunit;

namespace FirmwareTests
{
    [Collection("float")]
    public class MscTests
    {
        private readonly Float flt;
        private readonly MSC1 msc = MSC1.Instance;

        public MscTests(Float flt)
        {
            this.flt = flt;
        }

        /// <summary>
        /// Polls WaitForResponse until it ends, and gives how it ended.
        /// </summary>
        private WfrState Wait(MSC.SendCommand command, int seconds = 3)
        {
            // The state starts as Busy, and the lambda stores each result, so the call returns the
            // state that ended polling.
            WfrState state = WfrState.Busy;
            Float.Poll(() => (state = msc.WaitForResponse(command, TimeSpan.FromSeconds(seconds))) != WfrState.Busy, seconds + 2);
            return state;
        }

        [Fact]
        public void ProfileInitialisationCompletes()
        {
            Assert.Equal(1, Float.Run(msc.SequenceInitializeProfile));
        }

        [Fact]
        public void FitAndSpectraWindowsAreSentAndAcknowledged()
        {
            int acks = flt.Msc.AcksReceived;
            Assert.Equal(1, Float.Run(() => msc.SequenceSendFitValues(200, 250)));
            Assert.Equal("FIT,200,250", flt.Msc.Received.Last());
            Assert.Equal(1, Float.Run(() => msc.SequenceSendSpectraValues(190, 390)));
            Assert.Equal("SPECTRA,190,390", flt.Msc.Received.Last());
            // Settling lets both acknowledgements reach the simulation before they are counted.
            Float.Settle();
            Assert.Equal(acks + 2, flt.Msc.AcksReceived);
        }

        [Fact]
        public void BakeIsAcknowledged()
        {
            int acks = flt.Msc.AcksReceived;
            msc.SetBakeDuration(30);
            Assert.Equal(WfrState.Done, Wait(msc.Bake));
            Float.Settle();
            Assert.Equal("BAKE,30", flt.Msc.Received.Last());
            Assert.Equal(acks + 1, flt.Msc.AcksReceived);
        }

        [Fact]
        public void ErrorsDownloadUntilEOF()
        {
            // The controller refuses a bake of no time, which it records as an error.
            int acks = flt.Msc.AcksReceived;
            msc.SetBakeDuration(0);
            // The refusal still ends the wait as Done, but no acknowledgement follows.
            Assert.Equal(WfrState.Done, Wait(msc.Bake));
            Float.Settle();
            Assert.Equal(acks, flt.Msc.AcksReceived);

            string printed = Float.Printed(() => Assert.Equal(1, Float.Run(msc.SequenceDownloadErrors)));
            Assert.Contains(",BAKE,bad value", printed);
            Assert.Equal("SE", flt.Msc.Received.Last());
            // The EOF ends the wait, so the next command goes out at once.
            Assert.Equal(WfrState.Done, Wait(msc.ReqMscConfig, 1));
        }

        [Fact]
        public void QueryEchoesAreIgnored()
        {
            int acks = flt.Msc.AcksReceived;
            // Unsolicited query echoes ending in "?" get no acknowledgement.
            foreach (string echo in new[] { "ACK,RTC,?", "ACK,CTD,?", "ACK,FIT,?", "ACK,SPECTRA,?", "ACK,MODE,?" })
                flt.Msc.Send(echo);
            Float.Settle();
            Assert.Equal(acks, flt.Msc.AcksReceived);
        }

        [Fact]
        public void EchoOutsideToleranceOrNakGetsNoAck()
        {
            // With the simulation silent, the test writes each CTD echo itself from the fields the
            // driver sent.
            flt.Msc.Silent = true;
            try
            {
                string[] echoes = { "ACK,CTD,{0},{1:F4},{2},{3}", "NAK,CTD,bad value", "ACK,CTD,{0},{4:F4},{2},{3}" };
                foreach (string echo in echoes)
                {
                    flt.Msc.Received.Clear();
                    int acks = flt.Msc.AcksReceived;
                    // Polls until the driver has sent SendCTD and is still waiting, so the echo
                    // below answers a live request.
                    Float.Poll(() => msc.WaitForResponse(msc.SendCTD, TimeSpan.FromSeconds(3)) == WfrState.Busy && !flt.Msc.Received.IsEmpty);
                    string[] sent = flt.Msc.Received.Last().Split(',');
                    double temperature = double.Parse(sent[2], CultureInfo.InvariantCulture);
                    // The echo repeats fields 1, 3 and 4 of what was sent and replaces the
                    // temperature. A sent 10.0000 is echoed as 10.1500 in the first case and
                    // 10.0500 in the third. Only the third is expected to be acknowledged, and the
                    // NAK never is.
                    flt.Msc.Send(string.Format(CultureInfo.InvariantCulture, echo, sent[1], temperature + 0.15, sent[3], sent[4], temperature + 0.05));
                    Assert.Equal(WfrState.Done, Wait(msc.SendCTD));
                    Float.Settle();
                    Assert.Equal(echo == echoes[2] ? acks + 1 : acks, flt.Msc.AcksReceived);
                }
            }
            finally { flt.Msc.Silent = false; }
        }

        [Fact]
        public void UnansweredCommandsFailAndTenFailedWakesEndASequence()
        {
            flt.Msc.Silent = true;
            try
            {
                Assert.Equal(WfrState.Failed, Wait(msc.ReqMscConfig, 1));
                flt.Msc.Received.Clear();
                // With no replies, the fit sequence gives -1 after sending nothing but ten wake
                // commands.
                Assert.Equal(-1, Float.Run(() => msc.SequenceSendFitValues(200, 250), 45));
                Assert.Equal(Enumerable.Repeat("W", 10), flt.Msc.Received);
            }
            finally { flt.Msc.Silent = false; }
        }
    }
}
