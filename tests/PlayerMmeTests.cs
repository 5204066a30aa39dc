using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Project.Tests
{
    /// <summary>
    /// A window that receives the engines' messages, a sox-made input file and the stand-in
    /// device's capture (WINSTUB_AUDIO_OUT) for one test.
    /// </summary>
    internal sealed class DeviceRun : Control
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));
        public int Message;

        public DeviceRun()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("WINSTUB_AUDIO_OUT", Path.Combine(Dir, "capture.wav"));
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x8001 || m.Msg == 0x8002) { Message = m.Msg; }
            base.WndProc(ref m);
        }

        /// <summary>Pumps this thread's queue until a message came or ms passed; returns it or 0.</summary>
        public int Wait(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (Message == 0 && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return Message;
        }

        public string Sox(string rate, double seconds)
        {
            string wav = Path.Combine(Dir, "in.wav");
            var p = Process.Start(new ProcessStartInfo("sox", "-n -r " + rate + " -b 16 -c 2 " + wav + " synth " + seconds + " whitenoise vol 0.5") { UseShellExecute = false });
            p.WaitForExit();
            return wav;
        }

        public byte[] Pcm()
        {
            var b = new byte[PcmBuffer.BufferLength];
            Marshal.Copy(PcmBuffer.Soundbuffer, b, 0, b.Length);
            return b;
        }

        public new byte[] Capture() { return File.ReadAllBytes(Path.Combine(Dir, "capture.wav")).Skip(44).ToArray(); }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Environment.SetEnvironmentVariable("WINSTUB_AUDIO_OUT", null);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>Mme on the winmm stand-in device (stubs/winmm.c).</summary>
    [Collection("Player")]
    public class PlayerMmeTests : IDisposable
    {
        private readonly DeviceRun run = new DeviceRun();

        public PlayerMmeTests() { Mme.uhWndComm = run.Handle; }

        public void Dispose() { Mme.PcmStop(); Mme.uhWndComm = IntPtr.Zero; run.Dispose(); }

        [Fact]
        public void PlaysAFileAndPostsDone()
        {
            Assert.Equal(1, Mme.PcmPlay(run.Sox("44100", 0.4)));
            Assert.Equal(Mme.WM_PLAYDONE, run.Wait(5000));
            Assert.Equal(run.Pcm(), run.Capture());
        }

        [Fact]
        public void PauseHoldsResumeGoesOnStopEnds()
        {
            Assert.Equal(1, Mme.PcmPlay(run.Sox("44100", 2)));
            Thread.Sleep(300);
            Assert.Equal(PlayerFlags.PAUSE, Mme.PcmPause());
            Thread.Sleep(100);
            int held = run.Capture().Length;
            Thread.Sleep(400);
            Assert.Equal(held, run.Capture().Length);
            Assert.Equal(PlayerFlags.PLAY, Mme.PcmPause());
            Thread.Sleep(400);
            Mme.PcmStop();
            byte[] cap = run.Capture(), pcm = run.Pcm();
            Assert.InRange(cap.Length, 176400 / 2, pcm.Length - 176400 / 2);
            Assert.Equal(pcm.Take(cap.Length), cap);
            Assert.Equal(0, run.Wait(500));
        }

        [Fact]
        public void ARateTheDeviceRefusesIsAnError()
        {
            Assert.Equal(0, Mme.PcmPlay(run.Sox("384000", 0.05)));
            string err = "";
            Mme.GetLastError(ref err);
            Assert.StartsWith("Audio device error.", err);
        }
    }
}
