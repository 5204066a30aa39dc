using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Project.Tests
{
    /// <summary>
    /// The player's jobs through Program's start, formMain, formConfig and UserConfig.
    /// </summary>
    [Collection("Player")]
    public class PlayerStartTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static T Get<T>(object form, string name) => (T)form.GetType().GetField(name, Any).GetValue(form);

        static object Call(Type type, object target, string name, params object[] args) => type.GetMethod(name, Any).Invoke(target, args);

        static formMain Open()
        {
            var form = new formMain();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Runs the action on the first idle moment a form of type T is open (a modal dialog).</summary>
        static void OnDialog<T>(Action<T> action) where T : Form
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (dialog == null || !dialog.Visible) { return; }
                Application.Idle -= idle;
                action(dialog);
            };
            Application.Idle += idle;
        }

        [Fact]
        public void StartOpensTitledSkinnedWindowWithoutDsd()
        {
            PlayerMediaTests.Launcher("ffmpeg.exe", false);
            Assert.Equal(1, Call(typeof(Program), null, "IntializeApplication"));
            Assert.False(Playlist.DSDEnabled);
            Playlist.DSDEnabled = true;

            formMain form = Open();
            Assert.Equal("Norsatra Audio player v1.0.0.0", form.Text);
            Assert.Equal(UserConfig.GetSkinColor(SkinColor.MenuBackground), Get<Label>(form, "BorderLeft").BackColor);
            form.Close();
        }

        [Fact]
        public void SettingsFollowTheirRulesAndPersist()
        {
            formMain form = Open();
            Get<CheckBox>(form, "checkRepeat").Checked = true;
            Assert.True(Get<CheckBox>(form, "checkPlayNext").Checked);
            Get<CheckBox>(form, "checkPlayAlbum").Checked = true;
            Assert.False(Get<CheckBox>(form, "checkRepeat").Checked);
            UserConfig.PlayMethod = UserConfig.AUDIO_METHOD.PLAYER_DS;
            UserConfig.SkinName = "Green";
            form.Close();

            UserConfig.NextAlbum = false;
            UserConfig.PlayMethod = UserConfig.AUDIO_METHOD.PLAYER_MME;
            UserConfig.SkinName = "Blue";
            form = Open();
            Assert.True(Get<CheckBox>(form, "checkPlayAlbum").Checked);
            Assert.Equal(UserConfig.AUDIO_METHOD.PLAYER_DS, UserConfig.PlayMethod);
            Assert.Equal("Green", UserConfig.SkinName);
            form.Close();
        }

        [Fact]
        public void ConfigDialogAppliesOnSaveOnly()
        {
            formMain form = Open();
            Label status = Get<Label>(form, "statusInfo");
            OnDialog<formConfig>(config =>
            {
                Get<ComboBox>(config, "comboxAudioEngine").SelectedItem = Get<ComboBox>(config, "comboxAudioEngine").Items.Cast<object>().Single(o => o.ToString() == "MME");
                Get<ComboBox>(config, "comboSkin").SelectedItem = "Red";
                Get<Button>(config, "btnValider").PerformClick();
            });
            Call(typeof(formMain), form, "ConfigLink_Click", null, EventArgs.Empty);
            Assert.EndsWith(" - MME", status.Text);
            Assert.Equal("Red", UserConfig.SkinName);
            Assert.Equal(UserConfig.GetSkinColor(SkinColor.MenuBackground), Get<Label>(form, "BorderLeft").BackColor);

            OnDialog<formConfig>(config =>
            {
                Get<ComboBox>(config, "comboSkin").SelectedItem = "Blue";
                Get<Button>(config, "buttonClose").PerformClick();
            });
            Call(typeof(formMain), form, "ConfigLink_Click", null, EventArgs.Empty);
            Assert.Equal("Red", UserConfig.SkinName);
            form.Close();
        }

        [Fact]
        public void CoverAndAboutWindows()
        {
            formMain form = Open();
            Call(typeof(formMain), form, "pBoxCover_Click", null, EventArgs.Empty);
            formCover cover = Application.OpenForms.OfType<formCover>().Single();
            Assert.Equal("Untitled", cover.Text);
            cover.Close();

            string version = null;
            OnDialog<formAbout>(about => { version = Get<Label>(about, "labelVersion").Text; about.Close(); });
            Call(typeof(formMain), form, "lblAbout_Click", null, EventArgs.Empty);
            Assert.Equal("Version 1.0.0.0", version);
            form.Close();
        }

        [Fact]
        public void MyMusicShowsCurrentFileInFileManager()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "player-links")).FullName;
            string log = Path.Combine(dir, "launch.log"), wav = Path.Combine(dir, "track.wav");
            File.Delete(log);
            File.Copy(PlayerMediaTests.StubLauncher("explorer.exe"), Path.Combine(dir, "explorer.exe"), true);
            PlayerMediaTests.Run("sox", $"-n -b 16 -c 2 -r 44100 \"{wav}\" synth 0.1 sine 440");
            Environment.SetEnvironmentVariable("WINSTUB_LOG", log);
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;

            formMain form = Open();
            Playlist.Initialize(wav);
            Call(typeof(formMain), form, "MyMusicLink_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Environment.CurrentDirectory = cwd;
            form.Close();
            for (int i = 0; i < 50 && !File.Exists(log); i++) { Thread.Sleep(100); }
            Assert.Equal("explorer.exe /select, " + wav, File.ReadAllText(log).Trim());
        }
    }
}
