/*
 * Records the primary screen with ffmpeg through a WinForms window, while ffplay shows a live
 * camera preview in a separate always-on-top window. The constructor finds the ffmpeg and ffplay
 * executables and probes for the NVENC encoder. It then builds the controls and fills the camera
 * and microphone lists by parsing ffmpeg's DirectShow device listing. StartRec launches ffplay
 * first and then ffmpeg, keeping both Process objects in fields. StopRec later reads those fields
 * to shut the processes down. The recording flag lets only one session run at a time and makes a
 * repeated Start or Stop do nothing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ScreenRecorder
{
    public class MainForm : Form
    {
        Button btnStart, btnStop, btnChoose;
        Label lblStatus, lblTimer, lblSave, lblVideo, lblAudio;
        ComboBox comboVideo, comboAudio;
        CheckBox chkMic;
        Timer uiTimer;
        Stopwatch sw;
        /// <summary>
        /// Both processes are created by StartRec and stay in these fields so StopRec can end them.
        /// </summary>
        Process ffmpegProc, ffplayProc;
        string ffmpegPath, ffplayPath;
        string saveDir;
        bool recording = false;
        bool hasNvenc = false;
        /// <summary>
        /// Holds the output path of the latest started recording, which StopRec shows after
        /// stopping.
        /// </summary>
        string lastOut = "";

        public MainForm()
        {
            // Looks beside the executable first, then in an ffmpeg subfolder; StartRec checks the
            // final paths again before launching anything.
            ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            ffplayPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffplay.exe");
            if (!File.Exists(ffmpegPath)) ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffmpeg.exe");
            if (!File.Exists(ffplayPath)) ffplayPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffplay.exe");

            // Runs before InitUI because lblSave is created with saveDir as its text, and
            // DetectNvenc needs ffmpegPath, which is set above.
            saveDir = LoadSaveDir();
            hasNvenc = DetectNvenc();

            InitUI();
            // Must follow InitUI because it fills the combo boxes and writes into lblStatus.
            EnumerateDevices();
        }

        void InitUI()
        {
            Text = "录屏讲解";
            ClientSize = new Size(470, 350);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            lblVideo = new Label { Left = 12, Top = 14, Width = 70, Height = 22, Text = "摄像头:", TextAlign = ContentAlignment.MiddleLeft };
            comboVideo = new ComboBox { Left = 86, Top = 12, Width = 200, Height = 24, DropDownStyle = ComboBoxStyle.DropDown };

            lblAudio = new Label { Left = 12, Top = 44, Width = 70, Height = 22, Text = "麦克风:", TextAlign = ContentAlignment.MiddleLeft };
            comboAudio = new ComboBox { Left = 86, Top = 42, Width = 200, Height = 24, DropDownStyle = ComboBoxStyle.DropDown };

            chkMic = new CheckBox { Left = 296, Top = 14, Width = 156, Height = 44, Text = "录制麦克风声音", Checked = true };

            btnChoose = new Button { Left = 12, Top = 80, Width = 130, Height = 30, Text = "选择保存位置" };
            btnChoose.Click += (s, e) => ChooseSave();
            lblSave = new Label { Left = 150, Top = 82, Width = 308, Height = 46, Text = saveDir, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

            btnStart = new Button { Left = 12, Top = 150, Width = 130, Height = 40, Text = "开始录制", BackColor = Color.LightGreen, Font = new Font(this.Font, FontStyle.Bold) };
            btnStart.Click += (s, e) => StartRec();

            btnStop = new Button { Left = 152, Top = 150, Width = 130, Height = 40, Text = "停止", BackColor = Color.LightCoral, Enabled = false, Font = new Font(this.Font, FontStyle.Bold) };
            btnStop.Click += (s, e) => StopRec();

            lblTimer = new Label { Left = 300, Top = 144, Width = 156, Height = 50, Text = "00:00", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Consolas", 26F, FontStyle.Bold) };

            lblStatus = new Label { Left = 12, Top = 210, Width = 444, Height = 120, Text = "待命。点\"开始录制\"开始。\n人像小窗会出现在右上角，用鼠标拖标题栏可放任意位置。\n录完点\"停止\"。视频存到上面选的位置。", AutoSize = false };

            Controls.Add(lblVideo); Controls.Add(comboVideo);
            Controls.Add(lblAudio); Controls.Add(comboAudio); Controls.Add(chkMic);
            Controls.Add(btnChoose); Controls.Add(lblSave);
            Controls.Add(btnStart); Controls.Add(btnStop); Controls.Add(lblTimer); Controls.Add(lblStatus);

            // Ticks four times a second so the mm:ss display never lags more than a quarter
            // second. Only minutes and seconds are shown, so 65 minutes reads 05:00.
            uiTimer = new Timer { Interval = 250 };
            uiTimer.Tick += (s, e) =>
            {
                if (sw != null) lblTimer.Text = sw.Elapsed.ToString("mm\\:ss");
            };
        }

        string LoadSaveDir()
        {
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "录屏讲解", "savedir.txt");
            // Any read error, a missing file, or a saved folder that no longer exists falls
            // through to the Desktop. Trim drops a trailing newline left by hand edits.
            try { if (File.Exists(cfg)) { string d = File.ReadAllText(cfg).Trim(); if (Directory.Exists(d)) return d; } } catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        void SaveSaveDir(string d)
        {
            // Failure to persist is ignored; the chosen folder still applies for the current
            // session.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "录屏讲解");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "savedir.txt"), d);
            }
            catch { }
        }

        /// <summary>
        /// Encodes one frame of a generated null source with h264_nvenc and discards it. Exit code
        /// 0 means the encoder works on this machine; any exception, such as a missing ffmpeg,
        /// yields false and StartRec then uses libx264.
        /// </summary>
        bool DetectNvenc()
        {
            try
            {
                var p = new Process();
                p.StartInfo = new ProcessStartInfo(ffmpegPath, "-hide_banner -f lavfi -i nullsrc -frames:v 1 -c:v h264_nvenc -f null -")
                    { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
                p.Start();
                // Stderr is drained before WaitForExit so a full pipe cannot block the child while
                // this thread waits on it.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch { return false; }
        }

        void EnumerateDevices()
        {
            comboVideo.Items.Clear();
            comboAudio.Items.Clear();
            try
            {
                // ffmpeg prints the DirectShow device list on stderr and exits with an error
                // because "dummy" is not a real input, so only the captured stderr text matters.
                var psi = new ProcessStartInfo(ffmpegPath, "-hide_banner -list_devices true -f dshow -i dummy")
                {
                    UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
                    CreateNoWindow = true, StandardErrorEncoding = System.Text.Encoding.UTF8
                };
                string o = "";
                using (var pr = Process.Start(psi))
                {
                    o = pr.StandardError.ReadToEnd();
                    // Waits at most eight seconds; stderr has already been read to the end by
                    // then.
                    try { pr.WaitForExit(8000); } catch { }
                }

                // Matches lines like [dshow @ 0x..] "Device Name" (video). Group 1 is the name and
                // group 2 is the kind, which can be video, audio or none.
                var re = new Regex(@"\[dshow[^\]]*\]\s+\""([^\""]+)\""\s+\((video|audio|none)\)", RegexOptions.Multiline);
                var camRe = new Regex(@"Camera|Webcam|摄像头|VCam|WebcastMate|OBS Virtual|Web Camera", RegexOptions.IgnoreCase);
                var micRe = new Regex("Mic|麦克风|CABLE|混音|Microphone|Audio Input", RegexOptions.IgnoreCase);
                var v = new List<string>(); var a = new List<string>();
                foreach (Match m in re.Matches(o))
                {
                    string nm = m.Groups[1].Value; string kind = m.Groups[2].Value;
                    // Lines containing "Alternative" name the same device again, so they are
                    // skipped to avoid duplicates.
                    if (nm.IndexOf("Alternative", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (kind == "video") v.Add(nm);
                    else if (kind == "audio") a.Add(nm);
                    else { if (camRe.IsMatch(nm)) v.Add(nm); else a.Add(nm); }
                }
                comboVideo.Items.AddRange(v.ToArray());
                comboAudio.Items.AddRange(a.ToArray());

                int pick = -1;
                // Preference order: a name containing "Integrated Camera", then any name with
                // Camera or 摄像头, then the first entry.
                for (int i = 0; i < v.Count; i++) if (v[i].Contains("Integrated Camera")) { pick = i; break; }
                if (pick < 0) for (int i = 0; i < v.Count; i++) if (v[i].Contains("Camera") || v[i].Contains("摄像头")) { pick = i; break; }
                if (pick >= 0) comboVideo.SelectedIndex = pick; else if (v.Count > 0) comboVideo.SelectedIndex = 0;

                int mpick = -1;
                for (int i = 0; i < a.Count; i++) if (a[i].Contains("麦克风") || a[i].Contains("Microphone")) { mpick = i; break; }
                // Picks a name with 麦克风 or Microphone first. Failing that, it takes the first
                // device that is not a CABLE, Virtual or 混音 source, and otherwise the first entry.
                if (mpick < 0) for (int i = 0; i < a.Count; i++) if (!(a[i].Contains("CABLE") || a[i].Contains("Virtual") || a[i].Contains("混音"))) { mpick = i; break; }
                if (mpick >= 0) comboAudio.SelectedIndex = mpick; else if (a.Count > 0) comboAudio.SelectedIndex = 0;

                if (v.Count == 0 && a.Count == 0)
                {
                    // The combos are editable drop-downs, so a typed default still lets recording
                    // start without enumeration.
                    comboVideo.Text = "Integrated Camera"; comboAudio.Text = "";
                    lblStatus.Text = "没自动识别到设备。下拉框里可直接输入设备名（如 Integrated Camera）。";
                }
                else lblStatus.Text = "识别到 " + v.Count + " 个摄像头, " + a.Count + " 个麦克风。下拉里没有的可手动输入。";
            }
            catch (Exception ex)
            {
                comboVideo.Text = "Integrated Camera"; comboAudio.Text = "";
                lblStatus.Text = "枚举设备失败: " + ex.Message + "\n下拉框里可直接输入设备名。";
            }
        }

        void ChooseSave()
        {
            var dlg = new FolderBrowserDialog();
            dlg.Description = "选择录屏视频保存位置";
            dlg.SelectedPath = saveDir;
            dlg.ShowNewFolderButton = true;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                saveDir = dlg.SelectedPath;
                lblSave.Text = saveDir;
                SaveSaveDir(saveDir);
            }
        }

        /// <summary>
        /// Puts a backslash before each double quote so the device name stays inside the quoted
        /// video= or audio= argument.
        /// </summary>
        static string EscapeArg(string s)
        {
            return s.Replace("\"", "\\\"");
        }

        void StartRec()
        {
            // Ignores repeated clicks while a session is active.
            if (recording) return;
            if (!File.Exists(ffmpegPath) || !File.Exists(ffplayPath))
            { MessageBox.Show("未找到同目录下的 ffmpeg.exe / ffplay.exe。\n请把它们放在本程序旁边，或重新安装。", "缺少组件", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (comboVideo.Text == "") { MessageBox.Show("请先选择摄像头。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string videoDev = comboVideo.Text;
            string audioDev = comboAudio.Text;

            // Only the primary monitor is captured. Its bounds also position the preview window.
            var bounds = Screen.PrimaryScreen.Bounds;

            try
            {
                if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string outFile = Path.Combine(saveDir, "录制-" + ts + ".mp4");

                // 人像小窗: 可拖动(有窗口标题栏)、置顶、初始位置右侧
                string pipArgs = "-hide_banner -loglevel error -f dshow -i video=\"" + EscapeArg(videoDev) + "\" -vf scale=480:-1 -alwaysontop -left " + (bounds.Width - 500) + " -top 20 -window_title \"人像(可拖动)\"";
                ffplayProc = new Process();
                ffplayProc.StartInfo = new ProcessStartInfo(ffplayPath, pipArgs) { UseShellExecute = false, CreateNoWindow = true };
                ffplayProc.Start();

                // NVENC p1 with constant quality 23 when the probe succeeded, otherwise software
                // x264 veryfast at CRF 23.
                string enc = hasNvenc ? "-c:v h264_nvenc -preset p1 -rc vbr -cq 23" : "-c:v libx264 -preset veryfast -crf 23";
                // When the mic box is unchecked or the audio name is empty, no audio input is
                // added and the file has video only.
                string audio = (chkMic.Checked && audioDev != "") ? ("-f dshow -i audio=\"" + EscapeArg(audioDev) + "\" -c:a aac -b:a 192k") : "";

                // The audio input comes after the desktop input, so it becomes ffmpeg's second
                // input; the encoder options follow all inputs and apply to the single output
                // file.
                string recArgs = "-hide_banner -f gdigrab -framerate 30 -offset_x " + bounds.X + " -offset_y " + bounds.Y + " -video_size " + bounds.Width + "x" + bounds.Height +
                                 " -i desktop " + audio + " " + enc + " \"" + outFile + "\"";

                ffmpegProc = new Process();
                // Stdin is redirected so StopRec can send the q key that ffmpeg reads to finish
                // cleanly.
                ffmpegProc.StartInfo = new ProcessStartInfo(ffmpegPath, recArgs)
                {
                    UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true
                };
                ffmpegProc.Start();

                // State changes only after both processes start; an exception before this point
                // leaves recording false.
                recording = true;
                sw = Stopwatch.StartNew();
                uiTimer.Start();
                btnStart.Enabled = false; btnStop.Enabled = true;
                lblTimer.Text = "00:00";
                lblStatus.Text = "录制中... 人像窗可拖动。\n录完点\"停止\"。\n保存: " + outFile;
                lastOut = outFile;
            }
            catch (Exception ex)
            { MessageBox.Show("启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); StopRec(); }
        }

        void StopRec()
        {
            if (!recording) return;
            try
            {
                if (ffmpegProc != null && !ffmpegProc.HasExited)
                {
                    // Sending q makes ffmpeg stop capturing and write the MP4 trailer. Killing it
                    // outright could leave an unplayable file.
                    ffmpegProc.StandardInput.Write("q");
                    ffmpegProc.StandardInput.Close();
                    // Allows eight seconds for finalising before forcing termination.
                    ffmpegProc.WaitForExit(8000);
                    if (!ffmpegProc.HasExited) ffmpegProc.Kill();
                }
                if (ffplayProc != null && !ffplayProc.HasExited)
                {
                    // Asks the ffplay window to close, gives it 600 ms, then kills it if it is
                    // still running.
                    ffplayProc.CloseMainWindow();
                    System.Threading.Thread.Sleep(600);
                    if (!ffplayProc.HasExited) ffplayProc.Kill();
                }
            }
            catch { }
            // The UI resets even if shutting down the processes threw.
            recording = false;
            uiTimer.Stop();
            btnStart.Enabled = true; btnStop.Enabled = false;
            lblStatus.Text = "已保存: " + lastOut + "\n点\"开始录制\"可再录。";
        }

        /// <summary>
        /// WinForms and FolderBrowserDialog need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
