extern alias optimizer;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Project.Tests
{
    using Globals = optimizer::Project.Globals;
    using Harmo = optimizer::Project.Harmo;
    using Optimize = optimizer::IxraRia.Optimize;

    /// <summary>
    /// The optimizer's jobs through its own classes: the audio file optimizer (Optimize), the
    /// installation wizard's steps (Harmo) and the single start (Globals, Program).
    /// </summary>
    [Collection("Optimizer")]
    public class OptimizerTests
    {
        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "optimizer-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void WaitWhile(Func<bool> busy)
        {
            Thread.Sleep(200);
            for (int i = 0; busy() && i < 600; i++) Thread.Sleep(100);
            Assert.False(busy());
        }

        [Fact]
        public void AudioFileIsSavedUnchangedUnderTheProposedName()
        {
            Environment.SetEnvironmentVariable("WINSTUB_OPUS_PASS_MS", "1200");
            string dir = NewFolder(), song = Path.Combine(dir, "song.flac");
            Process.Start("sox", "-n -r 44100 -c 2 -b 16 \"" + song + "\" synth 1 sine 440").WaitForExit();
            byte[] original = File.ReadAllBytes(song);

            Assert.Equal(0u, Optimize.IntializeNewSession());
            Assert.Equal(0u, Optimize.AddFileToOptimize(song));
            Optimize.InitBuffer();
            WaitWhile(() => Optimize.JobInProgress);
            Optimize.LoadFiles();
            WaitWhile(() => Optimize.JobInProgress);
            Assert.True(Optimize.JobSuccess);
            for (int lap = 1; lap <= 2; lap++)
            {
                Optimize.Harmonize();
                WaitWhile(() => Optimize.JobInProgress);
                Optimize.RenameOptimizedUserFiles(" - Optimized ");
                Assert.Equal("song - Optimized " + lap + "x.flac", Optimize.GetOptimizedFileName(0));
            }

            string saved = Path.Combine(dir, Optimize.GetOptimizedFileName(0));
            Optimize.SetOptimizedFileName(0, saved);
            Optimize.SaveUserFiles();
            WaitWhile(() => Optimize.JobInProgress);
            Assert.True(Optimize.JobSuccess);
            Assert.Equal(original, File.ReadAllBytes(saved));
            Assert.Equal(original, File.ReadAllBytes(song));
        }

        [Fact]
        public void AudioFileThatCannotBeOpenedShowsItsError()
        {
            Assert.Equal(0u, Optimize.IntializeNewSession());
            Assert.Equal(0xC0000034u, Optimize.AddFileToOptimize(Path.Combine(NewFolder(), "missing.flac")));
            Optimize.GetLastError(out string text);
            Assert.Equal("The file can't be found.", text);
        }

        [Fact]
        public void InstallationFileIsHarmonizedAndSwappedUnchanged()
        {
            string dir = NewFolder(), file = Path.Combine(dir, "wasapi.exe");
            File.Copy(typeof(Harmo).Assembly.Location, file);
            byte[] original = File.ReadAllBytes(file);

            Assert.Equal(1, Harmo.LoadFile(file));
            Harmo.Harmonize(2);
            WaitWhile(() => Harmo.JobInProgress);
            Assert.Equal(1, Harmo.SaveFile(file + ".new"));
            Assert.Equal(1, Harmo.RenameFile(file, file + ".old"));
            Assert.Equal(1, Harmo.RenameFile(file + ".new", file));
            Assert.Equal(1, Harmo.DelFile(file + ".old"));
            Assert.Equal(original, File.ReadAllBytes(file));
            Assert.Equal(new[] { file }, Directory.GetFiles(dir));

            // after an odd number of passes the data sits in the other buffer
            Assert.Equal(1, Harmo.LoadFile(file));
            Harmo.Harmonize(1);
            WaitWhile(() => Harmo.JobInProgress);
            Assert.Equal(1, Harmo.SaveFile(file + ".new"));
            Assert.Equal(original, File.ReadAllBytes(file + ".new"));
        }

        [Fact]
        public void MissingInstallationFileFailsWithTheSystemText()
        {
            string missing = Path.Combine(NewFolder(), "clean.exe");
            Assert.Equal(0, Harmo.LoadFile(missing));
            Assert.Equal(2, Harmo.LastError);
            Assert.DoesNotContain("Unspecified", Harmo.LastErrorDescription);
        }

        [Fact]
        public void SecondOptimizerExitsWhileOneRuns()
        {
            nint mutex = 0;
            Assert.True(Globals.SingleInstance(ref mutex));
            Process second = Process.Start("mono", "\"" + typeof(Harmo).Assembly.Location + "\"");
            bool exited = second.WaitForExit(20000);
            if (!exited) second.Kill();
            Globals.CloseMutex(mutex);
            Assert.True(exited);
            Assert.Equal(0, second.ExitCode);
        }
    }
}
