/*
 * Tests reach Setup's private fields and its private Install, Uninstall and Perform methods
 * through reflection, and check them together with HelperLifecycle. The static constructor moves
 * the data folder and reads the install path and run value before any test starts. Dispose runs
 * after each test: it kills processes started from the install path, removes the run value and
 * deletes the temporary root. PlayHelper and Listen act as the helper inside this process: they
 * hold the named mutex and stop event and answer HTTP with a chosen status, origin and marker.
 * Tests run one at a time because they share these named objects, a registry value, a fixed port
 * and the install directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvotix.LabelPrint {
    public sealed class SetupTests : IDisposable {
        /// <summary>
        /// Covers private static and instance members, so the helpers below can reach both Setup's
        /// fields and its methods.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        const string Origin = "https://erp.example";
        /// <summary>
        /// A fresh GUID per run keeps leftovers from an earlier run out of the way; Dispose deletes
        /// the whole folder after each test.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        static readonly string InstallPath, InstallDirectory, RunKey, RunValue;

        static SetupTests() {
            // Moves the user's local application data folder before Setup's statics first run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            // Perform's continuations then run on the pool instead of waiting for a message loop.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Reading these fields is what first initializes Setup's statics, so these reads must
            // stay after the two settings above.
            InstallPath = (string)Member("InstallPath");
            InstallDirectory = (string)Member("InstallDirectory");
            RunKey = (string)Member("RunKey");
            RunValue = (string)Member("RunValue");
        }

        public void Dispose() {
            // Finds processes whose command line contains InstallPath, which are helpers that
            // Install started, so the next test begins with the mutex free and the port unbound.
            foreach (string process in Directory.GetDirectories("/proc")) {
                int id;
                try {
                    // Non-numeric entries fail TryParse, and processes that vanish or cannot be
                    // read throw into the empty catch.
                    if (int.TryParse(Path.GetFileName(process), out id) && File.ReadAllText(Path.Combine(process, "cmdline")).Contains(InstallPath))
                        using (Process helper = Process.GetProcessById(id)) { helper.Kill(); helper.WaitForExit(); }
                } catch (Exception) { }
            }
            // CreateSubKey makes sure the key exists, and passing false lets DeleteValue pass
            // silently when the value is already gone.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue(RunValue, false);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        static object Member(string name, object setup = null) => typeof(Setup).GetField(name, Private).GetValue(setup);
        /// <summary>
        /// Binds a private static parameterless method that returns the status text; tests call
        /// Install and Uninstall this way directly, without Perform.
        /// </summary>
        static Func<string> Action(string name) => (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), typeof(Setup).GetMethod(name, Private));
        /// <summary>
        /// Passing true lets Activator use the non-public constructor.
        /// </summary>
        static Setup NewSetup() => (Setup)Activator.CreateInstance(typeof(Setup), true);
        static string Status(Setup setup) => ((Label)Member("status", setup)).Text;
        static Button Button(Setup setup, string name) => (Button)Member(name, setup);
        /// <summary>
        /// The lambda returns the Task from Perform, and Task.Run unwraps it, so the returned task
        /// ends only when Perform itself has finished.
        /// </summary>
        static Task StartPerform(Setup setup, Func<string> action) => Task.Run(() => (Task)typeof(Setup).GetMethod("Perform", Private).Invoke(setup, new object[] { action }));
        /// <summary>
        /// Waits for Perform to finish and then reads the text it left in the status label.
        /// </summary>
        static string Perform(Setup setup, Func<string> action) { StartPerform(setup, action).Wait(); return Status(setup); }

        static object RunEntry() {
            // The null-conditional yields null when the key does not exist at all.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) return run?.GetValue(RunValue);
        }

        static byte[] Payload() {
            // These are the embedded helper bytes, which Install must write to InstallPath
            // unchanged.
            using (Stream source = typeof(Setup).Assembly.GetManifestResourceStream((string)Member("HelperResource"))) using (var payload = new MemoryStream()) {
                source.CopyTo(payload);
                return payload.ToArray();
            }
        }

        static int FreePort() {
            // Port 0 lets the system pick a free port; the probe is stopped so that the caller can
            // bind the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request with a fixed status, origin and optional marker header and no
        /// body, so a test can vary one thing that IsListening looks at.
        /// </summary>
        static HttpListener Listen(int port, int status, string origin, bool marker) {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerResponse response;
                    // GetContext throws once the listener is closed, and that ends the thread.
                    try { response = listener.GetContext().Response; } catch (Exception) { return; }
                    response.StatusCode = status;
                    response.Headers["Access-Control-Allow-Origin"] = origin;
                    response.Headers["X-Content-Type-Options"] = "nosniff";
                    if (marker) response.Headers["X-SYVOTIX-Label-Print"] = "1";
                    response.ContentType = "application/json";
                    response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Plays the helper on a thread of this process: it owns the helper mutex and the stop event,
        /// answers like the helper on port unless that is 0, and once the event is set it closes its
        /// listener and keeps the mutex for hold ms before it lets go.
        /// </summary>
        static Thread PlayHelper(int port, int hold) {
            // The ready event holds PlayHelper until the mutex, the event and the listener all
            // exist, so the caller always meets a helper that is already running.
            var ready = new ManualResetEventSlim();
            var helper = new Thread(() => {
                // ReleaseMutex must run on the owning thread, so the mutex's whole life stays
                // inside this thread.
                using (var mutex = new Mutex(true, HelperLifecycle.MutexName))
                using (var stop = new EventWaitHandle(false, EventResetMode.AutoReset, HelperLifecycle.StopName))
                using (HttpListener listener = port == 0 ? null : Listen(port, 200, Origin, true)) {
                    ready.Set();
                    stop.WaitOne();
                    listener?.Close();
                    // With a nonzero hold, the listener is already closed but the mutex is still
                    // owned, like a helper that is slow to exit.
                    Thread.Sleep(hold);
                    mutex.ReleaseMutex();
                }
            });
            helper.Start();
            ready.Wait();
            return helper;
        }

        [Fact]
        public void DialogShowsWhetherTheHelperIsInstalled() {
            using (Setup setup = NewSetup()) {
                // With no file at InstallPath, the dialog shows the starting prompt and uninstall
                // is disabled.
                Assert.Equal("点击「安装 / 更新」开始。", Status(setup));
                Assert.False(Button(setup, "uninstall").Enabled);
            }
            // Two bytes are enough, because only the file's presence is checked.
            Directory.CreateDirectory(InstallDirectory);
            File.WriteAllText(InstallPath, "MZ");
            using (Setup setup = NewSetup()) {
                Assert.Equal("当前用户已安装打印机助手。", Status(setup));
                Assert.True(Button(setup, "uninstall").Enabled);
            }
        }

        [Fact]
        public void InstallPutsTheHelperInPlaceAndStartsIt() {
            using (Setup setup = NewSetup()) {
                Assert.Equal("安装完成，打印机助手已启动。", Perform(setup, Action("Install")));
                Assert.Equal(Payload(), File.ReadAllBytes(InstallPath));
                Assert.Equal("\"" + InstallPath + "\"", RunEntry());
                // Without an argument, the probe uses the helper's default port.
                Assert.True(HelperLifecycle.IsListening());
            }
        }

        [Fact]
        public void UninstallRemovesTheHelperAndItsRunValue() {
            Directory.CreateDirectory(InstallDirectory);
            File.WriteAllBytes(InstallPath, Payload());
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, "\"" + InstallPath + "\"");
            using (Setup setup = NewSetup()) {
                Assert.Equal("已卸载当前用户的打印机助手并取消自动启动。", Perform(setup, Action("Uninstall")));
                Assert.False(File.Exists(InstallPath));
                Assert.Null(RunEntry());
                Assert.False(Button(setup, "uninstall").Enabled);
            }
        }

        [Fact]
        public void ClosingIsRefusedWhilePerformRuns() {
            using (Setup setup = NewSetup()) {
                setup.Show();
                var entered = new ManualResetEventSlim();
                var gate = new ManualResetEventSlim();
                // entered signals that the action is running inside Perform, and gate keeps it
                // there while Close is tried.
                Task work = StartPerform(setup, () => { entered.Set(); gate.Wait(); return "done"; });
                entered.Wait();
                setup.Close();
                // The close was refused while the action ran, so the form is still alive.
                Assert.False(setup.IsDisposed);
                gate.Set();
                SpinWait.SpinUntil(() => work.IsCompleted);
                setup.Close();
                Assert.True(setup.IsDisposed);
            }
        }

        [Fact]
        public void InstallSwapsARunningHelpersFileOnlyWhenItDiffers() {
            byte[] payload = Payload();
            Directory.CreateDirectory(InstallDirectory);
            File.WriteAllBytes(InstallPath, payload);
            var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(InstallPath, written);
            // The helper runs on the real port and the file matches the payload, so Install must
            // leave both alone.
            Thread helper = PlayHelper(17481, 0);
            Assert.Equal("安装完成，打印机助手正在运行。", Action("Install")());
            // The write time is unchanged, which shows the identical file was not rewritten.
            Assert.Equal(written, File.GetLastWriteTimeUtc(InstallPath));
            Assert.True(helper.IsAlive);

            // Once the bytes differ, Install must stop the helper (the Join succeeds), write the
            // payload and start the helper again, leaving no other files in the directory.
            File.WriteAllBytes(InstallPath, new byte[] { 0x4D, 0x5A });
            Assert.Equal("安装完成，打印机助手已启动。", Action("Install")());
            Assert.True(helper.Join(1000));
            Assert.Equal(payload, File.ReadAllBytes(InstallPath));
            Assert.Equal(new[] { InstallPath }, Directory.GetFiles(InstallDirectory));
        }

        [Fact]
        public void UninstallKeepsARunValueThatPointsElsewhere() {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(RunValue, "\"/elsewhere/helper.exe\"");
            Action("Uninstall")();
            Assert.Equal("\"/elsewhere/helper.exe\"", RunEntry());
        }

        [Fact]
        public void PerformReportsABusySetupAndAFailure() {
            using (Setup setup = NewSetup()) {
                bool ran = false;
                // While this mutex is held, Perform reports that it is busy and never runs the
                // action.
                using (var busy = new Mutex(true, @"Local\SYVOTIX.LabelPrint.Setup")) {
                    Assert.Equal("另一个安装程序正在运行。", Perform(setup, () => { ran = true; return "done"; }));
                    busy.ReleaseMutex();
                }
                Assert.False(ran);
                // A thrown exception becomes the failure text, a newline and the exception
                // message, and the buttons are enabled again.
                Assert.Equal("操作失败。" + Environment.NewLine + "boom", Perform(setup, () => { throw new IOException("boom"); }));
                Assert.True(Button(setup, "install").Enabled && Button(setup, "close").Enabled);
            }
        }

        [Fact]
        public void StopWaitsForTheHelperToLetGo() {
            Stopwatch wait = Stopwatch.StartNew();
            HelperLifecycle.Stop();
            Assert.InRange(wait.ElapsedMilliseconds, 0, 500);

            Thread helper = PlayHelper(0, 400);
            wait.Restart();
            // Stop blocks for at least the 400 ms that the helper keeps the mutex after being
            // signalled.
            HelperLifecycle.Stop();
            Assert.InRange(wait.ElapsedMilliseconds, 400, 5000);
            helper.Join();

            helper = PlayHelper(0, 7000);
            // A 7000 ms hold outlasts Stop's wait, so Stop throws; together with the check above,
            // its limit lies between 400 and 7000 ms.
            Assert.Equal("打印机助手正在退出，请稍后重试。", Assert.Throws<InvalidOperationException>(() => HelperLifecycle.Stop()).Message);
            // Joining frees the mutex so that the next test does not inherit it.
            helper.Join();
        }

        [Fact]
        public void IsListeningWantsTheHelpersHeaders() {
            Assert.False(HelperLifecycle.IsListening(FreePort()));
            int port = FreePort();
            // A 404 from the expected origin counts as listening even without the marker, while a
            // 200 without the marker does not, and neither does a marker sent with another origin.
            using (Listen(port, 404, Origin, false)) Assert.True(HelperLifecycle.IsListening(port));
            port = FreePort();
            using (Listen(port, 200, Origin, false)) Assert.False(HelperLifecycle.IsListening(port));
            port = FreePort();
            using (Listen(port, 200, "https://other.example", true)) Assert.False(HelperLifecycle.IsListening(port));
        }
    }
}
