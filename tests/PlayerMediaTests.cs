using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Project.Tests
{
    /// <summary>
    /// Loading through Media.LoadAudioFile, as the engines do, of files made by sox, flac, lame
    /// (DSD files are written here: no tool here writes them).
    /// </summary>
    [Collection("Player")]
    public class PlayerMediaTests
    {
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "player-media")).FullName;

        internal static void Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true });
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, exe + " " + args + ": " + err);
        }

        /// <summary>A file of stubs/launchers in the checkout these tests come from.</summary>
        internal static string StubLauncher(string name, [CallerFilePath] string source = "") =>
            Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "launchers", name);

        /// <summary>Puts stubs/launchers/x64_NAME beside the running program as x64\NAME, or removes it.</summary>
        internal static void Launcher(string name, bool present)
        {
            string dest = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "x64", name);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Delete(dest);
            if (present) { File.Copy(StubLauncher("x64_" + name), dest); }
        }

        static string Synth(string name, int bits, int channels = 2)
        {
            string file = Path.Combine(Dir, name);
            Run("sox", $"-n -b {bits} -c {channels} -r 44100 \"{file}\" synth 0.3 sine 440 sine 660");
            return file;
        }

        /// <summary>sox's little-endian signed PCM of the file.</summary>
        static byte[] Raw(string file, int bits)
        {
            Run("sox", $"\"{file}\" -t raw -e signed -b {bits} -L \"{file}.raw\"");
            return File.ReadAllBytes(file + ".raw");
        }

        static byte[] Load(string file, int rate, int bits)
        {
            string text = null;
            Assert.True(Media.LoadAudioFile(file) == 1, Media.GetLastError(ref text) + " " + text);
            Assert.Equal(rate, PcmBuffer.SamplingFrequency);
            Assert.Equal(bits, PcmBuffer.BitDepth);
            var pcm = new byte[PcmBuffer.BufferLength];
            Marshal.Copy(PcmBuffer.Soundbuffer, pcm, 0, pcm.Length);
            return pcm;
        }

        static string LoadError(string file)
        {
            string text = null;
            Assert.Equal(0, Media.LoadAudioFile(file));
            Media.GetLastError(ref text);
            return text;
        }

        [Fact]
        public void Wave24()
        {
            string wav = Synth("w24.wav", 24);
            Assert.Equal(Raw(wav, 24), Load(wav, 44100, 24));
        }

        [Fact]
        public void Aiff16And24()
        {
            foreach (string kind in new[] { ".aiff", ".aifc" })
            foreach (int bits in new[] { 16, 24 })
            {
                string aiff = Synth("a" + bits + kind, bits);
                Assert.Equal(Raw(aiff, bits), Load(aiff, 44100, bits));
            }
        }

        [Fact]
        public void Flac16And24BitExact()
        {
            foreach (int bits in new[] { 16, 24 })
            {
                string flac = Path.Combine(Dir, "f" + bits + ".flac");
                Run("flac", $"-s -f -o \"{flac}\" \"{Synth("f" + bits + ".wav", bits)}\"");
                Run("flac", $"-d -s -f --force-raw-format --endian=little --sign=signed -o \"{flac}.raw\" \"{flac}\"");
                Assert.Equal(File.ReadAllBytes(flac + ".raw"), Load(flac, 44100, bits));
            }
        }

        [Fact]
        public void Mp3AsLameDecodes()
        {
            Launcher("Lame.exe", true);
            string mp3 = Path.Combine(Dir, "m.mp3");
            Run("lame", $"--quiet \"{Synth("m.wav", 16)}\" \"{mp3}\"");
            Run("lame", $"--quiet --decode \"{mp3}\" \"{mp3}.wav\"");
            Assert.Equal(Raw(mp3 + ".wav", 16), Load(mp3, 44100, 16));
        }

        /// <summary>A DSD64 stereo file: left channel all ones, right all zeros, 0.25 s.</summary>
        static byte[] DsdChannels(int bytes, byte left, byte right) =>
            Enumerable.Repeat(left, bytes).Concat(Enumerable.Repeat(right, bytes)).ToArray();

        [Fact]
        public void DsfTo176kPcm()
        {
            const int block = 4096, blocks = 22;
            var dsf = new MemoryStream();
            var w = new BinaryWriter(dsf);
            long samples = blocks * block * 8L, size = 28 + 52 + 12 + 2L * blocks * block;
            w.Write("DSD ".ToCharArray()); w.Write(28L); w.Write(size); w.Write(0L);
            w.Write("fmt ".ToCharArray()); w.Write(52L); w.Write(1); w.Write(0); w.Write(2); w.Write(2);
            w.Write(2822400); w.Write(1); w.Write(samples); w.Write(block); w.Write(0);
            w.Write("data".ToCharArray()); w.Write(12L + 2L * blocks * block);
            for (int i = 0; i < blocks; i++) { w.Write(DsdChannels(block, 0xFF, 0x00)); }
            string file = Path.Combine(Dir, "d.dsf");
            File.WriteAllBytes(file, dsf.ToArray());

            byte[] pcm = Load(file, 176400, 16);
            Assert.Equal(samples / 16 * 4, pcm.Length);
            // After the filter has filled, the all-ones left channel is at the top, the right at the bottom.
            for (int i = 4 * 64; i < pcm.Length; i += 4)
            {
                Assert.True(BitConverter.ToInt16(pcm, i) > 16384 && BitConverter.ToInt16(pcm, i + 2) < -16384, "frame " + i / 4);
            }
        }

        static byte[] Chunk(string id, byte[] body)
        {
            byte[] size = BitConverter.GetBytes((long)body.Length);
            Array.Reverse(size);
            return System.Text.Encoding.ASCII.GetBytes(id).Concat(size).Concat(body).Concat(new byte[body.Length & 1]).ToArray();
        }

        static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);

        [Fact]
        public void DffThroughFfmpeg()
        {
            Launcher("ffmpeg.exe", true);
            byte[] data = new byte[2822400 / 8 / 4 * 2];
            for (int i = 0; i < data.Length; i += 2) { data[i] = 0xFF; }
            byte[] prop = Ascii("SND ").Concat(Chunk("FS  ", new byte[] { 0, 0x2B, 0x11, 0 }))
                .Concat(Chunk("CHNL", new byte[] { 0, 2 }.Concat(Ascii("SLFTSRGT")).ToArray()))
                .Concat(Chunk("CMPR", Ascii("DSD \x0Enot compressed\0"))).ToArray();
            byte[] body = Ascii("DSD ").Concat(Chunk("FVER", new byte[] { 1, 5, 0, 0 })).Concat(Chunk("PROP", prop)).Concat(Chunk("DSD ", data)).ToArray();
            string file = Path.Combine(Dir, "d.dff");
            File.WriteAllBytes(file, Chunk("FRM8", body));
            Run("ffmpeg", $"-loglevel quiet -y -i \"{file}\" -ar 176400 \"{file}.wav\"");
            Assert.Equal(Raw(file + ".wav", 16), Load(file, 176400, 16));
        }

        [Fact]
        public void WrongHeaderIsNotWave()
        {
            string file = Path.Combine(Dir, "bad.wav");
            File.WriteAllText(file, "this is no RIFF WAVE file");
            Assert.StartsWith("Is not a WAVE format.", LoadError(file));
        }

        [Fact]
        public void MonoFlacRefused()
        {
            string flac = Path.Combine(Dir, "mono.flac");
            Run("flac", $"-s -f -o \"{flac}\" \"{Synth("mono.wav", 16, 1)}\"");
            Assert.Equal("Accepts only stereo Flac file.", LoadError(flac));
        }

        [Fact]
        public void Wave8BitRefused()
        {
            Assert.Equal("Only accepts 16, 24 or 32-bit WAVE.", LoadError(Synth("w8.wav", 8)));
        }

        [Fact]
        public void ExtensibleFloatWaveRefused()
        {
            string file = Path.Combine(Dir, "f32.wav");
            Run("ffmpeg", $"-loglevel error -y -f lavfi -i sine=d=0.3 -ac 2 -ar 44100 -c:a pcm_f32le \"{file}\"");
            Assert.Equal("Only accepts PCM encoding.", LoadError(file));
        }
    }
}
