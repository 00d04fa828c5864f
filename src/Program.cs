/*
 * Runs a per-user setup dialog that installs or removes a helper executable under the user's local
 * application data folder. Install and Uninstall run on a worker thread through Perform. Perform
 * keeps two setup processes from working at once with a named mutex, and shows either the text the
 * action returns or the exception message. HelperLifecycle serves both paths: Stop signals a named
 * event and then waits on the helper's named mutex, and IsListening probes a local HTTP health
 * endpoint. Install stops the running helper only right before swapping the file, and starts it
 * only after the file is verified and the login entry is written.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Syvotix.LabelPrint {
    static class HelperLifecycle {
        internal const string MutexName = @"Local\SYVOTIX.LabelPrint.Helper";
        internal const string StopName = @"Local\SYVOTIX.LabelPrint.Stop";
        internal const string Title = "打印机助手";
        /// <summary>
        /// Returns at once when the stop event cannot be opened, taking that as no helper running.
        /// Otherwise it sets the event and then tries to take the helper's mutex, which it can only
        /// get after the helper has released it. So a normal return means the helper has let go; a
        /// wait longer than 6000 ms throws with a retry message.
        /// </summary>
        internal static void Stop() {
            try {
                using (EventWaitHandle stop = EventWaitHandle.OpenExisting(StopName)) stop.Set();
            } catch (WaitHandleCannotBeOpenedException) {
                return;
            }
            using (Mutex mutex = new Mutex(false, MutexName)) {
                try {
                    if (!mutex.WaitOne(6000)) throw new InvalidOperationException("打印机助手正在退出，请稍后重试。");
                } catch (AbandonedMutexException) { }
                mutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// A response counts even when it arrives as a WebException. It must carry the expected
        /// allowed origin, nosniff and a JSON content type, and then be either 404 or 200 with the
        /// marker header set to 1. No answer within 800 ms, or a connection failure, gives false.
        /// </summary>
        internal static bool IsListening(int port = 17481) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/health");
            request.Headers["Origin"] = "https://erp.example";
            // Clearing the proxy makes the loopback request go straight to the local port.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 800;
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException ex) {
                response = ex.Response as HttpWebResponse;
                if (response == null) return false;
            }
            using (response) {
                if (response.Headers["Access-Control-Allow-Origin"] != "https://erp.example" || response.Headers["X-Content-Type-Options"] != "nosniff" || !response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return false;
                return response.StatusCode == HttpStatusCode.NotFound || (response.StatusCode == HttpStatusCode.OK && response.Headers["X-SYVOTIX-Label-Print"] == "1");
            }
        }
    }

    sealed class Setup : Form {
        internal const string HelperResource = "SYVOTIX.LabelPrint.Helper";
        const string HelperFile = "SYVOTIX-Label-Printer.exe";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "SYVOTIX.LabelPrint";
        static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVOTIX", "LabelPrint");
        static readonly string InstallPath = Path.Combine(InstallDirectory, HelperFile);
        /// <summary>
        /// The path is quoted so that a path with spaces runs as one command from the Run key;
        /// Uninstall compares against this exact string.
        /// </summary>
        static readonly string StartupCommand = "\"" + InstallPath + "\"";
        readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        readonly Button install = new Button { Text = "安装 / 更新", AutoSize = true };
        readonly Button uninstall = new Button { Text = "卸载", AutoSize = true };
        readonly Button close = new Button { Text = "关闭", AutoSize = true };
        /// <summary>
        /// Set only while Perform runs; FormClosing reads it to block closing.
        /// </summary>
        bool working;

        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var setup = new Setup()) Application.Run(setup);
        }

        private Setup() {
            Text = "打印机助手安装程序";
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(440, 0);
            CancelButton = close;
            var layout = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
            var title = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Text = "打印机助手", Margin = new Padding(3, 3, 3, 10) };
            var help = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Text = "安装到当前 Windows 用户。登录 Windows 后自动启动，在任务栏通知区域显示打印机图标。", Margin = new Padding(3, 0, 3, 14) };
            status.Text = File.Exists(InstallPath) ? "当前用户已安装打印机助手。" : "点击「安装 / 更新」开始。";
            uninstall.Enabled = File.Exists(InstallPath);
            install.Click += async (sender, args) => await Perform(Install);
            uninstall.Click += async (sender, args) => await Perform(Uninstall);
            close.Click += (sender, args) => Close();
            // Closing is refused while an operation runs, because the worker thread still holds
            // the setup mutex and may be partway through changing files.
            FormClosing += (sender, args) => { args.Cancel = working; };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
            buttons.Controls.AddRange(new Control[] { install, uninstall, close });
            layout.Controls.AddRange(new Control[] { title, help, status, buttons });
            Controls.Add(layout);
        }

        async Task Perform(Func<string> action) {
            working = true; install.Enabled = uninstall.Enabled = close.Enabled = false; status.Text = "处理中，请稍候。";
            try {
                // The named mutex is created already owned and released on the same pool thread,
                // since only the owning thread may release a mutex. A second setup process gets
                // created as false and returns a busy message instead of running the action.
                status.Text = await Task.Run(() => { bool created; using (var mutex = new Mutex(true, @"Local\SYVOTIX.LabelPrint.Setup", out created)) { if (!created) return "另一个安装程序正在运行。"; try { return action(); } finally { mutex.ReleaseMutex(); } } });
            } catch (Exception ex) { status.Text = "操作失败。" + Environment.NewLine + ex.Message; } finally { working = false; install.Enabled = close.Enabled = true; uninstall.Enabled = File.Exists(InstallPath); }
        }

        static string Install() {
            byte[] payload;
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(HelperResource))
            using (var target = new MemoryStream()) { if (source == null) throw new InvalidDataException("安装包缺少程序文件，请重新下载。"); source.CopyTo(target); payload = target.ToArray(); }
            // Rejects a payload shorter than 1024 bytes, or one whose first two bytes differ from
            // the expected header, before anything on disk is touched.
            if (payload.Length < 1024 || payload[0] != 0x4D || payload[1] != 0x5A) throw new InvalidDataException("安装包中的程序文件无效，请重新下载。");
            Directory.CreateDirectory(InstallDirectory);
            // When the installed file already equals the payload, the stop and swap are skipped,
            // but the read-back check, the login entry and the start still run.
            bool existing = File.Exists(InstallPath), contentChanged = !existing || !File.ReadAllBytes(InstallPath).SequenceEqual(payload);
            // Staging inside the install directory keeps File.Replace and File.Move on one volume;
            // the backup name is built from the random staged name.
            string staged = Path.Combine(InstallDirectory, Guid.NewGuid().ToString("N") + ".tmp"), backup = staged + ".bak";
            bool replaced = false, succeeded = false;
            try {
                // The helper is stopped only after the new bytes are fully written, so a running
                // old copy keeps working until then. replaced records that the installed file now
                // holds the new payload.
                if (contentChanged) { File.WriteAllBytes(staged, payload); if (existing) { HelperLifecycle.Stop(); File.Replace(staged, InstallPath, backup); } else File.Move(staged, InstallPath); replaced = true; }
                // Reads the installed file back and compares it byte by byte with the payload, so
                // a partial or different file fails the install.
                using (var installed = File.Open(InstallPath, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var installedPayload = new MemoryStream()) {
                    installed.CopyTo(installedPayload);
                    if (!installedPayload.ToArray().SequenceEqual(payload)) throw new InvalidDataException("已安装的程序文件与安装包不一致。");
                }
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, StartupCommand, RegistryValueKind.String);
                succeeded = true;
                return StartHelper();
            } catch {
                // Rollback restores the backup over the new file, or deletes a file that did not
                // exist before. replaced is cleared only when rollback succeeds, and that decides
                // whether finally keeps the backup.
                if (replaced && !succeeded) {
                    if (existing) File.Replace(backup, InstallPath, null);
                    else File.Delete(InstallPath);
                    replaced = false;
                }
                throw;
            } finally {
                File.Delete(staged);
                // The backup is kept only when a replace happened and was not rolled back, leaving
                // it as the sole copy of the previous file.
                if (succeeded || !replaced) File.Delete(backup);
            }
        }

        static string StartHelper() {
            // A responder that also exposes the stop event counts as a running helper. One without
            // it gets a message that the older copy keeps running until the next login.
            if (HelperLifecycle.IsListening()) {
                try { using (EventWaitHandle.OpenExisting(HelperLifecycle.StopName)) {} return "安装完成，打印机助手正在运行。";
                } catch (WaitHandleCannotBeOpenedException) { return "安装完成。旧版助手仍在运行，下次登录 Windows 将启动已安装的版本。"; }
            }
            // Polls every 200 ms until the helper answers, the process exits, or 5000 ms pass,
            // giving at most about 25 probes.
            using (Process process = Process.Start(InstallPath)) {
                Stopwatch wait = Stopwatch.StartNew();
                do {
                    if (HelperLifecycle.IsListening()) return "安装完成，打印机助手已启动。";
                    Thread.Sleep(200);
                } while (!process.HasExited && wait.ElapsedMilliseconds < 5000);
            }
            return "安装完成。暂未检测到助手响应，下次登录 Windows 会再次启动。";
        }

        static string Uninstall() {
            HelperLifecycle.Stop();
            File.Delete(InstallPath);
            // The login entry is removed only while it still holds this install's quoted path,
            // compared case-insensitively, so an entry pointing elsewhere stays.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null && string.Equals(run.GetValue(RunValue) as string, StartupCommand, StringComparison.OrdinalIgnoreCase)) run.DeleteValue(RunValue, false);
            return "已卸载当前用户的打印机助手并取消自动启动。";
        }
    }
}
