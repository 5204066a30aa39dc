using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Project.Tests
{
    /// <summary>DirectSound on the DirectSound stand-in device (stubs/dsound.c).</summary>
    [Collection("Player")]
    public class PlayerDirectSoundTests : IDisposable
    {
        private readonly DeviceRun run = new DeviceRun();

        public PlayerDirectSoundTests() { DirectSound.uhWndComm = run.Handle; }

        public void Dispose() { DirectSound.PcmEnd(); DirectSound.uhWndComm = IntPtr.Zero; run.Dispose(); }

        /// <summary>
        /// Bytes of the capture that repeat the PCM from its start, after the silence the engine
        /// plays first; everything before them is silence.
        /// </summary>
        private static int PlayedPcm(byte[] cap, byte[] pcm, out int start)
        {
            start = 0;
            while (start < cap.Length && cap[start] == 0) { start++; }
            start -= start % 4;
            int n = 0;
            while (start + n < cap.Length && n < pcm.Length && cap[start + n] == pcm[n]) { n++; }
            return n;
        }

        [Fact]
        public void PlaysAFileAndPostsDone()
        {
            Assert.Equal(1, DirectSound.PcmPlay(run.Sox("44100", 1.2)));
            Assert.Equal(DirectSound.WM_PLAYDONE, run.Wait(8000));
            byte[] cap = run.Capture(), pcm = run.Pcm();
            // The engine streams whole chunks of 0.54 s: what is left over is not played.
            int n = PlayedPcm(cap, pcm, out int start);
            Assert.InRange(n, pcm.Length - 23763 * 4, pcm.Length);
            Assert.All(cap.Skip(start + n), b => Assert.Equal(0, b));
        }

        [Fact]
        public void PauseHoldsResumeGoesOnStopEnds()
        {
            Assert.Equal(1, DirectSound.PcmPlay(run.Sox("44100", 4)));
            Thread.Sleep(1500);
            Assert.Equal(PlayerFlags.PAUSE, DirectSound.PcmPause());
            Thread.Sleep(800);
            int held = run.Capture().Length;
            Thread.Sleep(400);
            Assert.Equal(held, run.Capture().Length);
            Assert.Equal(PlayerFlags.PLAY, DirectSound.PcmPause());
            Thread.Sleep(800);
            DirectSound.PcmStop();
            Assert.Equal(PlayerFlags.STOP, DirectSound.PcmPause());
            DirectSound.PcmEnd();
            byte[] cap = run.Capture(), pcm = run.Pcm();
            int n = PlayedPcm(cap, pcm, out int start);
            Assert.Equal(cap.Length, start + n);
            Assert.InRange(n, 176400 / 2, pcm.Length - 176400);
            Assert.Equal(0, run.Wait(500));
        }

        [Fact]
        public void ARateTheDeviceRefusesIsAnError()
        {
            Assert.Equal(0, DirectSound.PcmPlay(run.Sox("384000", 0.05)));
            string err = "";
            Assert.Equal(unchecked((int)0x88780064), DirectSound.GetLastError(ref err));
            Assert.Equal("Sampling frequency (384000) exceed max value (192000)", err);
        }
    }
}
