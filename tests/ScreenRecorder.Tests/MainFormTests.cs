using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenRecorder.Tests
{
    // Drives MainForm as Main creates it, through its controls, with the ffmpeg/ffplay stand-ins beside it.
    public class MainFormTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "screenrecorder-test-" + Guid.NewGuid().ToString("N"));
        readonly string saved;

        public MainFormTests()
        {
            saved = Path.Combine(dir, "录屏讲解", "savedir.txt");
            Directory.CreateDirectory(Path.Combine(dir, "录屏讲解"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            File.WriteAllText(saved, Path.Combine(dir, "out"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        public void Dispose() { Directory.Delete(dir, true); }

        MainForm Start(params string[] devices)
        {
            string list = Path.Combine(dir, "devices.txt");
            File.WriteAllLines(list, devices);
            Environment.SetEnvironmentVariable("DSHOW_DEVICES", list);
            var form = new MainForm();
            form.Show();
            return form;
        }

        // The controls in the order InitUI adds them.
        static ComboBox Camera(Form f) { return (ComboBox)f.Controls[1]; }
        static ComboBox Mic(Form f) { return (ComboBox)f.Controls[3]; }
        static string Status(Form f) { return f.Controls[10].Text; }

        // Clicks a button of the shown form; a modal box that it opens is closed with its OK button from a timer.
        // Returns the caption of that box, or null.
        static string Click(Form f, int index)
        {
            string box = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(o => o.Modal).ToList())
                    { box = open.Text; open.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick(); }
                };
                timer.Start();
                ((Button)f.Controls[index]).PerformClick();
            }
            return box;
        }

        // 开始录制, about two seconds, 停止; returns what ffprobe sees of the one file it saved.
        string Record(Form f)
        {
            Button start = (Button)f.Controls[7], stop = (Button)f.Controls[8];
            Assert.Null(Click(f, 7));
            Assert.True(!start.Enabled && stop.Enabled);
            Thread.Sleep(2000);
            Click(f, 8);
            Assert.True(start.Enabled && !stop.Enabled);
            string file = Directory.GetFiles(Path.Combine(dir, "out")).Single();
            Assert.Matches(@"录制-\d{8}-\d{6}\.mp4$", file);
            Assert.StartsWith("已保存: " + file, Status(f));
            var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,width,height:stream_tags=encoder -of compact \"" + file + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string streams = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            File.Delete(file);
            return streams;
        }

        [Fact]
        public void StartListsTheDetectedDevicesAndCountsThem()
        {
            using (var f = Start("\"USB Webcam\" (video)", "\"Headset Microphone\" (audio)", "\"Line In\" (audio)"))
            {
                Assert.Equal(new[] { "USB Webcam" }, Camera(f).Items.Cast<string>());
                Assert.Equal(new[] { "Headset Microphone", "Line In" }, Mic(f).Items.Cast<string>());
                Assert.StartsWith("识别到 1 个摄像头, 2 个麦克风", Status(f));
            }
        }

        [Fact]
        public void RecordsTypedDevicesWithLibx264()
        {
            using (var f = Start())
            {
                Assert.Equal("Integrated Camera", Camera(f).Text);
                Mic(f).Text = "Headset Microphone";
                string streams = Record(f);
                var screen = Screen.PrimaryScreen.Bounds;
                Assert.Contains("codec_type=video|width=" + screen.Width + "|height=" + screen.Height + "|tag:encoder=Lavc", streams);
                Assert.Contains(" libx264", streams);
                Assert.Contains("codec_type=audio", streams);
            }
        }
    }
}
