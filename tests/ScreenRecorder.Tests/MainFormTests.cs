using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenRecorder.Tests
{
    // Drives MainForm as Main creates it, through its controls, with the ffmpeg/ffplay stand-ins beside it.
    public class MainFormTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "screenrecorder-test-" + Guid.NewGuid().ToString("N"));

        public MainFormTests()
        {
            Directory.CreateDirectory(dir);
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
    }
}
