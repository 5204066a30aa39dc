using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Project.Tests
{
    /// <summary>
    /// The playlist jobs through formMain and Playlist: drop, track and album steps, end of track,
    /// remote commands, and the tags UpdateTagInfo shows for each format.
    /// </summary>
    [Collection("Player")]
    public class PlayerPlaylistTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        const uint WM_APPCOMMAND = 0x319;

        [DllImport("user32.dll")]
        static extern int PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        static string Folder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "player-playlist", name);
            if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
            return Directory.CreateDirectory(dir).FullName;
        }

        static string Wav(string dir, string name, double seconds = 0.3)
        {
            string file = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            PlayerMediaTests.Run("sox", $"-n -b 16 -c 2 -r 44100 \"{file}\" synth {seconds} sine 440");
            return file;
        }

        static T Get<T>(formMain form, string name) => (T)typeof(formMain).GetField(name, Any).GetValue(form);

        static string Text(formMain form, string name) => Get<Control>(form, name).Text;

        static void Call(formMain form, string name, params object[] args) => typeof(formMain).GetMethod(name, Any).Invoke(form, args);

        static void Click(formMain form, string name) => Call(form, name, null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

        static string Status() => typeof(formMain).GetField("uCurrentStatus", Any).GetValue(null).ToString();

        static formMain Open(bool next = true, bool album = false, bool repeat = false)
        {
            // formMain keeps its playback state in statics: start each form from a stopped player
            typeof(formMain).GetField("uCurrentFilePlaying", Any).SetValue(null, string.Empty);
            var form = new formMain();
            form.Show();
            Application.DoEvents();
            UserConfig.PlayMethod = UserConfig.AUDIO_METHOD.PLAYER_MME;
            Get<CheckBox>(form, "checkPlayNext").Checked = next;
            Get<CheckBox>(form, "checkPlayAlbum").Checked = album;
            Get<CheckBox>(form, "checkRepeat").Checked = repeat;
            return form;
        }

        static void Close(formMain form)
        {
            Click(form, "ctrlStop_MouseUp");
            form.Close();
        }

        static void Drop(formMain form, string path) =>
            Call(form, "formMain_DragDrop", form, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        /// <summary>Pumps the window queue (engine and remote messages, timers) until done() or ms passed.</summary>
        static bool Pump(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        static void Remote(formMain form, int command) => PostMessage(form.Handle, WM_APPCOMMAND, form.Handle, (IntPtr)(command << 16));

        [Fact]
        public void DropListsTheFolderInOrderWithTagsAndCover()
        {
            string dir = Folder("drop");
            Wav(dir, "10 ten.wav");
            Wav(dir, "1 one.wav");
            Wav(dir, "3 three.flac");
            Wav(dir, "4 four.aiff");
            PlayerMediaTests.Run("ffmpeg", $"-loglevel error -i \"{Wav(dir, "x.tmp.wav")}\" -metadata title=Two \"{Path.Combine(dir, "2 two.wav")}\"");
            PlayerMediaTests.Run("lame", $"--quiet \"{Path.Combine(dir, "x.tmp.wav")}\" \"{Path.Combine(dir, "5 five.mp3")}\"");
            File.Delete(Path.Combine(dir, "x.tmp.wav"));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not audio");
            using (var jpg = new Bitmap(8, 8)) { jpg.Save(Path.Combine(dir, "folder.jpg"), ImageFormat.Jpeg); }

            formMain form = Open();
            Drop(form, Path.Combine(dir, "2 two.wav"));
            Assert.Equal("Two", Text(form, "txtTitle"));
            Assert.Equal("2 two.wav", Text(form, "txtAudio"));
            Assert.Equal("2/6", Text(form, "txtTrack"));
            Assert.Equal("44.1kHz 16bit 2ch PCM ", Text(form, "txtFormat"));
            Assert.NotNull(Get<PictureBox>(form, "pBoxCover").Image);
            Call(form, "pBoxCover_Click", null, EventArgs.Empty);
            formCover cover = Application.OpenForms.OfType<formCover>().Single();
            Assert.Same(Playlist.Cover, ((PictureBox)typeof(formCover).GetField("pBoxCover", Any).GetValue(cover)).Image);
            cover.Close();

            Playlist.Index = 1;
            string name, names = Path.GetFileName(Playlist.CurrentAudioFile);
            while (Playlist.GetNextFile(out name) == 1) { names += "|" + Path.GetFileName(name); }
            Assert.Equal("1 one.wav|2 two.wav|3 three.flac|4 four.aiff|5 five.mp3|10 ten.wav", names);

            Drop(form, dir);
            Assert.Equal("1 one.wav", Text(form, "txtAudio"));
            Assert.Equal("1/6", Text(form, "txtTrack"));
            Close(form);
        }

        [Fact]
        public void FolderWithoutPlayableFileLeavesThePlayerAsItWas()
        {
            string dir = Folder("unplayable");
            string wav = Wav(dir, "a/a.wav");
            Directory.CreateDirectory(Path.Combine(dir, "b"));
            File.WriteAllText(Path.Combine(dir, "b", "readme.txt"), "not audio");

            formMain form = Open();
            Drop(form, wav);
            string file = Playlist.CurrentAudioFile;
            Drop(form, Path.Combine(dir, "b"));
            Assert.Equal(file, Playlist.CurrentAudioFile);
            Assert.Equal("a.wav", Text(form, "txtAudio"));
            Assert.Equal("1/1", Text(form, "txtTrack"));
            Close(form);
        }

        [Fact]
        public void DsdFilesAreListedOnlyWhileDsdIsEnabled()
        {
            string dir = Folder("dsd");
            Wav(dir, "a.wav");
            File.WriteAllText(Path.Combine(dir, "b.dsf"), "");
            File.WriteAllText(Path.Combine(dir, "c.dff"), "");
            try
            {
                Playlist.DSDEnabled = false;
                Playlist.Initialize(dir);
                Assert.Equal(1, Playlist.Count);
                Playlist.DSDEnabled = true;
                Playlist.Initialize(dir);
                Assert.Equal(3, Playlist.Count);
            }
            finally { Playlist.DSDEnabled = true; }
        }

        [Fact]
        public void TrackStepsStopAtTheEndsAndABrowseReturnsToThePlayingFile()
        {
            string dir = Folder("tracks");
            string first = Wav(dir, "1.wav", 7);
            Wav(dir, "2.wav");
            Wav(dir, "3.wav");

            formMain form = Open();
            Drop(form, first);
            Click(form, "ctrlPlay_MouseUp");
            Assert.Equal("Play", Status());
            Assert.False(Get<bool>(null, "uctrlPrevious_Enabled"));
            Click(form, "ctrlNext_MouseUp");
            Click(form, "ctrlNext_MouseUp");
            Assert.Equal("3/3", Text(form, "txtTrack"));
            Assert.False(Get<bool>(null, "uctrlNext_Enabled"));
            Click(form, "ctrlNext_MouseUp");
            Assert.Equal("3.wav", Text(form, "txtAudio"));
            Click(form, "ctrlPrevious_MouseUp");
            Assert.Equal("2/3", Text(form, "txtTrack"));

            Assert.True(Pump(() => Text(form, "txtAudio") == "1.wav", 6000));
            Assert.Equal("1/3", Text(form, "txtTrack"));
            Assert.Equal("Play", Status());
            Close(form);
        }

        [Fact]
        public void AlbumStepsGoToSiblingFoldersWithPlayableFiles()
        {
            string dir = Folder("albums");
            string a = Wav(dir, "A/a.wav");
            Directory.CreateDirectory(Path.Combine(dir, "B"));
            File.WriteAllText(Path.Combine(dir, "B", "readme.txt"), "not audio");
            Wav(dir, "C/c.wav");
            string lone = Wav(Folder("lone"), "L/l.wav");

            formMain form = Open();
            Drop(form, a);
            Click(form, "ctrlAlbumNext_MouseUp");
            Assert.Equal("c.wav", Text(form, "txtAudio"));
            Click(form, "ctrlAlbumPrevious_MouseUp");
            Assert.Equal("a.wav", Text(form, "txtAudio"));

            Drop(form, lone);
            string folder;
            Assert.Equal(0, Playlist.GetNextFolder(out folder, 1));
            Click(form, "ctrlAlbumNext_MouseUp");
            Click(form, "ctrlAlbumPrevious_MouseUp");
            Assert.Equal("l.wav", Text(form, "txtAudio"));
            Assert.Equal(lone.Replace('/', '\\'), Playlist.CurrentAudioFile);
            Close(form);
        }

        [Fact]
        public void EndOfTrackPlaysNextThenRepeatsOrTakesTheNextAlbumOrStops()
        {
            string dir = Folder("end");
            string one = Wav(dir, "A1/1.wav"), two = Wav(dir, "A1/2.wav");
            Wav(dir, "A2/1.wav");

            formMain form = Open();
            Drop(form, one);
            Click(form, "ctrlPlay_MouseUp");
            Assert.True(Pump(() => Text(form, "txtAudio") == "2.wav" && Status() == "Play", 3000));
            Assert.True(Pump(() => Status() == "Stop", 3000));
            Assert.Equal("2.wav", Text(form, "txtAudio"));

            Get<CheckBox>(form, "checkRepeat").Checked = true;
            Click(form, "ctrlPlay_MouseUp");
            Assert.True(Pump(() => Text(form, "txtAudio") == "1.wav" && Status() == "Play", 3000));
            Click(form, "ctrlStop_MouseUp");

            Get<CheckBox>(form, "checkPlayAlbum").Checked = true;
            Drop(form, two);
            Click(form, "ctrlPlay_MouseUp");
            Assert.True(Pump(() => Playlist.CurrentAudioFile.EndsWith("A2\\1.wav") && Status() == "Play", 3000));
            Close(form);
        }

        [Fact]
        public void RemoteCommandsAndSpaceActAsFormMainSays()
        {
            string dir = Folder("remote");
            string one = Wav(dir, "A/1.wav", 5);
            Wav(dir, "A/2.wav", 5);
            Wav(dir, "B/b.wav");

            formMain form = Open(next: false);
            Drop(form, one);
            Call(form, "formMain_KeyDown", null, new KeyEventArgs(Keys.Space));
            Assert.Equal("Play", Status());
            Call(form, "formMain_KeyDown", null, new KeyEventArgs(Keys.Space));
            Assert.Equal("Pause", Status());
            Remote(form, 46);                                         // play
            Assert.True(Pump(() => Status() == "Play", 2000));
            Remote(form, 47);                                         // pause
            Assert.True(Pump(() => Status() == "Pause", 2000));
            Remote(form, 14);                                         // play/pause
            Assert.True(Pump(() => Status() == "Play", 2000));
            Remote(form, 11);                                         // next: plays it after 2 s
            Assert.True(Pump(() => Text(form, "txtAudio") == "2.wav", 2000));
            Assert.True(Pump(() => Playlist.Index == 2 && Get<string>(null, "uCurrentFilePlaying") == "", 3000));
            Assert.Equal("Play", Status());
            Remote(form, 13);                                         // stop
            Assert.True(Pump(() => Status() == "Stop", 2000));
            Remote(form, 12);                                         // previous
            Assert.True(Pump(() => Text(form, "txtAudio") == "1.wav", 2000));
            Remote(form, 52);                                         // channel down: next album
            Assert.True(Pump(() => Text(form, "txtAudio") == "b.wav", 2000));
            Remote(form, 51);                                         // channel up: previous album
            Assert.True(Pump(() => Text(form, "txtAudio") == "1.wav", 2000));
            Close(form);
        }

        /// <summary>The ID3v2.3 tag lame writes, cut from the front of an MP3.</summary>
        static byte[] LameTag(string dir)
        {
            string mp3 = Path.Combine(dir, "tag.mp3");
            PlayerMediaTests.Run("lame", $"--quiet --tt \"T Title\" --ta \"T Artist\" --tl \"T Album\" --tv \"TCOM=T Composer\" \"{Wav(dir, "tag.tmp.wav")}\" \"{mp3}\"");
            byte[] b = File.ReadAllBytes(mp3);
            File.Delete(mp3);
            File.Delete(Path.Combine(dir, "tag.tmp.wav"));
            return b.Take(10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9])).ToArray();
        }

        static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);

        static byte[] BigEndianChunk(string id, byte[] body)
        {
            byte[] size = BitConverter.GetBytes((long)body.Length);
            Array.Reverse(size);
            return Ascii(id).Concat(size).Concat(body).Concat(new byte[body.Length & 1]).ToArray();
        }

        /// <summary>A tagged file of the kind, made by the tools (DSD files: no tool here writes them).</summary>
        static string Tagged(string dir, string kind)
        {
            string wav = Wav(dir, "in.tmp.wav"), file = Path.Combine(dir, "t." + (kind.StartsWith("mp3") ? "mp3" : kind));
            string meta = "-metadata title=\"T Title\" -metadata artist=\"T Artist\" -metadata album=\"T Album\" -metadata composer=\"T Composer\"";
            byte[] dsd = new byte[2 * 4096];
            switch (kind)
            {
                case "wav": PlayerMediaTests.Run("ffmpeg", $"-loglevel error -i \"{wav}\" {meta} \"{file}\""); break;
                case "flac": PlayerMediaTests.Run("flac", $"-s -o \"{file}\" -T \"TITLE=T Title\" -T \"ARTIST=T Artist\" -T \"ALBUM=T Album\" -T \"COMPOSER=T Composer\" \"{wav}\""); break;
                case "aiff": PlayerMediaTests.Run("ffmpeg", $"-loglevel error -i \"{wav}\" -write_id3v2 1 {meta} \"{file}\""); break;
                case "aifc": PlayerMediaTests.Run("ffmpeg", $"-loglevel error -i \"{wav}\" -write_id3v2 1 -c:a pcm_s16le {meta} \"{file}\""); break;
                case "mp3v1": PlayerMediaTests.Run("lame", $"--quiet --id3v1-only --tt \"T Title\" --ta \"T Artist\" --tl \"T Album\" \"{wav}\" \"{file}\""); break;
                case "mp3v23": PlayerMediaTests.Run("lame", $"--quiet --tt \"T Title\" --ta \"T Artist\" --tl \"T Album\" --tv \"TCOM=T Composer\" \"{wav}\" \"{file}\""); break;
                case "mp3v24": PlayerMediaTests.Run("ffmpeg", $"-loglevel error -i \"{wav}\" -b:a 128k {meta} \"{file}\""); break;
                case "dsf":
                {
                    var w = new BinaryWriter(new MemoryStream());
                    byte[] tag = LameTag(dir);
                    w.Write(Ascii("DSD ")); w.Write(28L); w.Write(28L + 52 + 12 + dsd.Length + tag.Length); w.Write(28L + 52 + 12 + dsd.Length);
                    w.Write(Ascii("fmt ")); w.Write(52L); w.Write(1); w.Write(0); w.Write(2); w.Write(2);
                    w.Write(2822400); w.Write(1); w.Write(4096L * 8); w.Write(4096); w.Write(0);
                    w.Write(Ascii("data")); w.Write(12L + dsd.Length); w.Write(dsd); w.Write(tag);
                    File.WriteAllBytes(file, ((MemoryStream)w.BaseStream).ToArray());
                    break;
                }
                case "dff":
                {
                    byte[] prop = Ascii("SND ").Concat(BigEndianChunk("FS  ", new byte[] { 0, 0x2B, 0x11, 0 }))
                        .Concat(BigEndianChunk("CHNL", new byte[] { 0, 2 }.Concat(Ascii("SLFTSRGT")).ToArray()))
                        .Concat(BigEndianChunk("CMPR", Ascii("DSD \x0Enot compressed\0"))).ToArray();
                    byte[] body = Ascii("DSD ").Concat(BigEndianChunk("FVER", new byte[] { 1, 5, 0, 0 })).Concat(BigEndianChunk("PROP", prop))
                        .Concat(BigEndianChunk("DSD ", dsd)).Concat(BigEndianChunk("ID3 ", LameTag(dir))).ToArray();
                    File.WriteAllBytes(file, BigEndianChunk("FRM8", body));
                    break;
                }
            }
            File.Delete(wav);
            return file;
        }

        [Theory]
        [InlineData("wav", "", "44.1kHz 16bit 2ch PCM ")]
        [InlineData("flac", "T Composer", "44.1kHz 16bit 2ch PCM(flac) ")]
        [InlineData("aiff", "T Composer", "44.1kHz 16bit 2ch AIFF ")]
        [InlineData("aifc", "T Composer", "44.1kHz 16bit 2ch AIFF-C ")]
        [InlineData("mp3v1", "", "44.1kHz 128Kbit/s 2ch MP3 ")]
        [InlineData("mp3v23", "T Composer", "44.1kHz 128Kbit/s 2ch MP3 ")]
        [InlineData("mp3v24", "T Composer", "44.1kHz 128Kbit/s 2ch MP3 ")]
        [InlineData("dsf", "T Composer", "2.8224MHz 1bit 2ch DSD64 ")]
        [InlineData("dff", "T Composer", "2.8224MHz 1bit 2ch DSD64 ")]
        public void TagsShownForEachFormat(string kind, string composer, string format)
        {
            string file = Tagged(Folder("tags-" + kind), kind);

            formMain form = Open();
            Drop(form, file);
            Assert.Equal(new[] { "T Artist", "T Title", "T Album", composer, Path.GetFileName(file), "1/1", format },
                new[] { "txtArtist", "txtTitle", "txtAlbum", "txtComposer", "txtAudio", "txtTrack", "txtFormat" }.Select(n => Text(form, n)));
            Close(form);
        }

        [Theory]
        [InlineData("wav")]
        [InlineData("mp3v23")]
        [InlineData("mp3v24")]
        public void ATagCutShortByTheEndOfTheFileIsLeft(string kind)
        {
            string file = Tagged(Folder("cut-" + kind), kind);
            byte[] b = File.ReadAllBytes(file);
            int list = kind == "wav" ? Enumerable.Range(0, b.Length - 4).First(i => b[i] == 'L' && b[i + 1] == 'I' && b[i + 2] == 'S' && b[i + 3] == 'T') : 0;
            File.WriteAllBytes(file, b.Take(list + 16).ToArray());
            var read = new Thread(() => IDTag.GetMetaData(file)) { IsBackground = true };
            read.Start();
            Assert.True(read.Join(5000));
        }

        [Fact]
        public void AFileWithoutTagsShowsEmptyFields()
        {
            string dir = Folder("notags");
            string tagged = Tagged(dir, "flac"), plain = Wav(dir, "plain.wav");

            formMain form = Open();
            Drop(form, tagged);
            Drop(form, plain);
            Assert.All(new[] { "txtArtist", "txtTitle", "txtAlbum", "txtComposer" }, n => Assert.Equal("", Text(form, n)));
            Close(form);
        }
    }
}
