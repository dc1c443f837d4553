/*
 * Runs end-to-end tests of the screen-recording form by building it as a user would, then reading
 * and clicking its controls by their index. Each test gets its own temporary folder, and two
 * environment variables point the form at that folder's saved-folder file and at a device list
 * file. Click dismisses any modal box from a timer, and Record drives a whole start/stop cycle and
 * inspects the saved file with ffprobe. Parallel runs are off because the tests share process-wide
 * environment variables, the program files next to the test binaries and the list of running
 * processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenRecorder.Tests
{
    // Drives MainForm as Main creates it, through its controls, with the ffmpeg/ffplay stand-ins beside it.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance gives each test its own tree, which Dispose later deletes
        /// whole.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "screenrecorder-test-" + Guid.NewGuid().ToString("N"));
        readonly string outDir, saved;

        // The saved folder is a folder of the test's own, for the recordings.
        public MainFormTests()
        {
            outDir = Path.Combine(dir, "out");
            saved = Path.Combine(dir, "录屏讲解", "savedir.txt");
            Directory.CreateDirectory(Path.Combine(dir, "录屏讲解"));
            Directory.CreateDirectory(outDir);
            File.WriteAllText(saved, outDir);
            // The form is expected to read 录屏讲解/savedir.txt under this folder, so the recordings
            // go to outDir, as the test at 153 asserts.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Each string becomes one line of the device file, such as "\"USB Webcam\" (video)". With
        /// no arguments the file is empty.
        /// </summary>
        MainForm Start(params string[] devices)
        {
            string list = Path.Combine(dir, "devices.txt");
            File.WriteAllLines(list, devices);
            Environment.SetEnvironmentVariable("DSHOW_DEVICES", list);
            var form = new MainForm();
            // The form is shown so that its controls get handles before the tests click them.
            form.Show();
            return form;
        }

        // The controls in the order InitUI adds them.
        static ComboBox Camera(Form f) { return (ComboBox)f.Controls[1]; }
        static ComboBox Mic(Form f) { return (ComboBox)f.Controls[3]; }
        static string Status(Form f) { return f.Controls[10].Text; }

        // Mono names a process by its full path.
        static void NothingRunning()
        {
            // The pattern matches ffmpeg or ffplay, alone or after a slash, so "/usr/bin/ffmpeg"
            // matches but ffprobe does not.
            Assert.DoesNotContain(Process.GetProcesses(), p => Regex.IsMatch(p.ProcessName, "(^|/)ff(mpeg|play)$"));
        }

        // Clicks a button of the shown form; a modal box that it opens is closed with its OK button from a timer.
        // Returns the caption of that box, or null.
        static string Click(Form f, int index)
        {
            string box = null;
            // PerformClick does not return while a modal box is open, but the box's message loop
            // still fires this timer, which closes the box.
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    // The list is copied first, because clicking OK closes the form and changes
                    // OpenForms during the loop.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(o => o.Modal).ToList())
                    { box = open.Text; open.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick(); }
                };
                timer.Start();
                ((Button)f.Controls[index]).PerformClick();
            }
            // A click that opens no modal box within the click leaves this null.
            return box;
        }

        // 开始录制, about two seconds, 停止; returns what ffprobe sees of the one file it saved.
        string Record(Form f)
        {
            Button start = (Button)f.Controls[7], stop = (Button)f.Controls[8];
            Assert.Null(Click(f, 7));
            Assert.True(!start.Enabled && stop.Enabled);
            // The status is read while recording, before 停止 replaces it with the 已保存 text.
            string recording = Status(f);
            Thread.Sleep(2000);
            Click(f, 8);
            Assert.True(start.Enabled && !stop.Enabled);
            NothingRunning();
            // Single fails unless exactly one file exists, which is why each call deletes its file
            // at the end.
            string file = Directory.GetFiles(outDir).Single();
            Assert.Matches(@"录制-\d{8}-\d{6}\.mp4$", file);
            Assert.EndsWith("保存: " + file, recording);
            Assert.StartsWith("已保存: " + file, Status(f));
            // The compact format prints one line per stream, for example
            // "stream|codec_type=audio".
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
            // Video lines fill the camera box and audio lines fill the mic box, in the order they
            // are listed.
            using (var f = Start("\"USB Webcam\" (video)", "\"Headset Microphone\" (audio)", "\"Line In\" (audio)"))
            {
                Assert.Equal(new[] { "USB Webcam" }, Camera(f).Items.Cast<string>());
                Assert.Equal(new[] { "Headset Microphone", "Line In" }, Mic(f).Items.Cast<string>());
                Assert.StartsWith("识别到 1 个摄像头, 2 个麦克风", Status(f));
            }
        }

        [Fact]
        public void RecordAndStopSaveTheScreenWithTheTypedDevices()
        {
            // With an empty device list, the camera box falls back to "Integrated Camera", and the
            // mic name is typed in by hand.
            using (var f = Start())
            {
                Assert.Equal("Integrated Camera", Camera(f).Text);
                Mic(f).Text = "Headset Microphone";
                string streams = Record(f);
                var screen = Screen.PrimaryScreen.Bounds;
                // The video must be exactly the size of the primary screen and carry an encoder
                // tag starting with "Lavc".
                Assert.Contains("codec_type=video|width=" + screen.Width + "|height=" + screen.Height + "|tag:encoder=Lavc", streams);
                Assert.Contains(" libx264", streams);
                Assert.Contains("codec_type=audio", streams);

                ((CheckBox)f.Controls[4]).Checked = false;
                // With checkbox 4 unchecked, a second recording must have no audio stream.
                Assert.DoesNotContain("codec_type=audio", Record(f));
            }
        }

        [Fact]
        public void DevicePicksFollowTheirPreferences()
        {
            // Integrated Camera is picked over USB Webcam even though it is listed second, and
            // Microphone Array is picked over CABLE Output.
            using (var f = Start("\"USB Webcam\" (video)", "\"Integrated Camera\" (video)", "\"CABLE Output\" (audio)", "\"Microphone Array\" (audio)"))
            {
                Assert.Equal("Integrated Camera", Camera(f).Text);
                Assert.Equal("Microphone Array", Mic(f).Text);
            }
            // Lines marked "(none)" still appear in both boxes, in list order.
            using (var f = Start("\"USB Webcam\" (video)", "\"HD 摄像头\" (none)", "\"CABLE Output\" (audio)", "\"Virtual Audio\" (none)",
                                 "\"立体声混音\" (audio)", "\"Line In\" (audio)"))
            {
                Assert.Equal(new[] { "USB Webcam", "HD 摄像头" }, Camera(f).Items.Cast<string>());
                Assert.Equal(new[] { "CABLE Output", "Virtual Audio", "立体声混音", "Line In" }, Mic(f).Items.Cast<string>());
                Assert.Equal("HD 摄像头", Camera(f).Text);
                Assert.Equal("Line In", Mic(f).Text);
            }
            using (var f = Start())
            {
                Assert.Equal("Integrated Camera", Camera(f).Text);
                Assert.StartsWith("没自动识别到设备。下拉框里可直接输入设备名", Status(f));
            }
        }

        [Fact]
        public void SaveFolderIsReadAtStartAndChosenInTheDialog()
        {
            using (var f = Start())
            {
                Assert.Equal(outDir, f.Controls[6].Text);
                // Deleting the file shows that confirming the dialog keeps outDir and writes it
                // back to savedir.txt.
                File.Delete(saved);
                Assert.NotNull(Click(f, 5));
                Assert.Equal(outDir, f.Controls[6].Text);
                Assert.Equal(outDir, File.ReadAllText(saved));
            }
            // A saved folder that does not exist makes the form fall back to the Desktop.
            File.WriteAllText(saved, Path.Combine(dir, "missing"));
            using (var f = Start())
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), f.Controls[6].Text);
        }

        [Fact]
        public void StartRecordingRefusesWithoutProgramsOrCamera()
        {
            using (var f = Start())
            {
                // An empty camera name makes 开始录制 show a 提示 box, and the start button stays
                // enabled.
                Camera(f).Text = "";
                Assert.Equal("提示", Click(f, 7));
                Assert.True(f.Controls[7].Enabled);
            }
            string[] programs = { "ffmpeg.exe", "ffplay.exe" };
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The programs are moved aside from the test binary folder, and the finally block
            // moves them back so later tests still find them.
            foreach (string p in programs) File.Move(Path.Combine(bin, p), Path.Combine(bin, p + ".aside"));
            try
            {
                using (var f = Start())
                {
                    Assert.StartsWith("枚举设备失败", Status(f));
                    Assert.Equal("缺少组件", Click(f, 7));
                    Assert.True(f.Controls[7].Enabled);
                }
            }
            finally
            {
                foreach (string p in programs) File.Move(Path.Combine(bin, p + ".aside"), Path.Combine(bin, p));
            }
            // The refused starts must leave no ffmpeg or ffplay running and no file in the output
            // folder.
            NothingRunning();
            Assert.Empty(Directory.GetFiles(outDir));
        }
    }
}
