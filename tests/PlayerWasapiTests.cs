using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Project.Tests
{
    /// <summary>Wasapi on the WASAPI endpoint stand-in (stubs/mmdevice.c).</summary>
    [Collection("Player")]
    public class PlayerWasapiTests : IDisposable
    {
        private readonly DeviceRun run = new DeviceRun();

        public PlayerWasapiTests() { Wasapi.InitPrivateVar(); Wave.InitPrivateVar(); Wasapi.uhWndComm = run.Handle; }

        public void Dispose() { Wasapi.PcmEnd(); Wasapi.uhWndComm = IntPtr.Zero; run.Dispose(); }

        [Fact]
        public void PlaysAFileAndPostsDone()
        {
            Assert.Equal(1, Wasapi.PcmPlay(run.Sox("44100", 1.2)));
            Assert.Equal(Wasapi.WM_PLAYDONE, run.Wait(8000));
            byte[] cap = run.Capture(), pcm = run.Pcm();
            // The device plays whole buffers: the PCM, then silence to the end of the last one.
            Assert.True(cap.Take(pcm.Length).SequenceEqual(pcm));
            Assert.All(cap.Skip(pcm.Length), b => Assert.Equal(0, b));
        }

        [Fact]
        public void PauseHoldsResumeGoesOnStopEnds()
        {
            Assert.Equal(1, Wasapi.PcmPlay(run.Sox("44100", 6)));
            Thread.Sleep(1200);
            Assert.Equal(PlayerFlags.PAUSE, Wasapi.PcmPause());
            Thread.Sleep(1200);
            int held = run.Capture().Length;
            Thread.Sleep(600);
            Assert.Equal(held, run.Capture().Length);
            Assert.Equal(PlayerFlags.PLAY, Wasapi.PcmPause());
            Thread.Sleep(800);
            Wasapi.PcmStop(true);
            byte[] cap = run.Capture(), pcm = run.Pcm();
            Assert.InRange(cap.Length, held + 1, pcm.Length - 176400);
            Assert.True(pcm.Take(cap.Length).SequenceEqual(cap));
            Assert.Equal(0, run.Wait(500));
        }

        [Fact]
        public void ARateTheDeviceRefusesIsAnError()
        {
            Assert.Equal(0, Wasapi.PcmPlay(run.Sox("384000", 0.05)));
            string err = "";
            Assert.Equal(unchecked((int)0x88890008), Wasapi.GetLastError(ref err));
            Assert.StartsWith("Audio device refuses 384000 Hz 16 bit 2ch PCM.", err);
            Assert.Equal(0, run.Wait(300));
        }
    }
}
