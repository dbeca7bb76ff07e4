using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvriVio
{
    public sealed class SetupTests : IDisposable
    {
        const string RenderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render";
        static readonly string Root = Path.Combine(Path.GetTempPath(), "NorreVelSetup.Tests");
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Package = Path.Combine(Bin, "package");
        static readonly string LogFile = Path.Combine(Path.GetTempPath(), "NorreVel-Setup.log");
        readonly byte[] _logBefore = File.Exists(LogFile) ? File.ReadAllBytes(LogFile) : new byte[0];

        static SetupTests()
        {
            // Mono reads the machine hive's folder once, before the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            File.Copy(Path.Combine(Bin, "VBCABLE_Setup_x64.exe"), Path.Combine(Package, "VBCABLE_Setup_x64.exe"), true);
        }

        public SetupTests()
        {
            // Mono reads these at each call, so every test installs into folders of its own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VBCABLE_DEVICESTATE", null);
            // The hive goes too: each test starts with no cable registered.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            if (_logBefore.Length == 0) File.Delete(LogFile); else File.WriteAllBytes(LogFile, _logBefore);
        }

        string Installed(string file) { return Path.Combine(Root, "data", "Programs", "NorreVel", file); }

        [Fact]
        public void StartOpensOnTheWelcomeScreen()
        {
            OnForm(form =>
            {
                Assert.NotNull(Find(form, "安装语麦"));
                Assert.NotNull(Find(form, "开始安装"));
                Assert.NotNull(Find(form, "按需安装"));
            });
        }

        [Fact]
        public void InstallRunsTheDriverSetupAndEndsOnInstallComplete()
        {
            OnForm(form =>
            {
                Click(form, "开始安装");
                form.Close();
                Assert.True(form.Visible, "a user close is refused while the install runs");
                Until(form, "安装完成");
                Assert.True(File.Exists(Installed("NorreVel.exe")));
                Assert.True(File.Exists(Installed(Path.Combine("XiaoMai", "XiaoMai.dll"))));
                using (var render = Registry.LocalMachine.OpenSubKey(RenderKey)) Assert.Equal(1, render.SubKeyCount);
                Click(form, "查看详情");
                var shown = Find(form, "安装日志");
                Assert.NotNull(shown);
                byte[] log = File.ReadAllBytes(LogFile);
                string written = Encoding.UTF8.GetString(log, _logBefore.Length, log.Length - _logBefore.Length);
                Assert.Contains("VB-CABLE 驱动已安装。", written);
                Assert.Equal(written.Trim(), shown.Text.Trim());
                Click(form, "返回概览");
                Assert.Null(Find(form, "安装日志"));
            });
        }

        [Fact]
        public void RunningNorreVelAsksToQuitAndRetryInstalls()
        {
            // A NorreVel.exe run by mono is listed as mono, so a renamed native program stands in.
            Directory.CreateDirectory(Root);
            string copy = Path.Combine(Root, "NorreVel");
            File.Copy("/bin/sleep", copy);
            var running = Process.Start(copy, "60");
            OnForm(form =>
            {
                try
                {
                    Click(form, "开始安装");
                    Until(form, "请先退出语麦");
                    Assert.NotNull(Find(form, "重试"));
                    Assert.False(File.Exists(Installed("NorreVel.exe")));
                }
                finally { running.Kill(); running.WaitForExit(); }
                Click(form, "重试");
                Until(form, "安装完成");
            });
        }

        [Fact]
        public void RunSkipsTheDriverForAnActiveCableAndStopsWithoutAPackage()
        {
            using (var setup = Process.Start(Path.Combine(Package, "VBCABLE_Setup_x64.exe"))) setup.WaitForExit();
            // Were the driver setup run now, it would leave the cable inactive and Run would return 3010.
            Environment.SetEnvironmentVariable("VBCABLE_DEVICESTATE", "4");
            Assert.Equal(0, Installer.Run(delegate { }, delegate { }));
            Registry.LocalMachine.DeleteSubKeyTree(RenderKey, false);
            Assert.Equal(3010, Installer.Run(delegate { }, delegate { }));

            Directory.Move(Package, Package + ".away");
            try
            {
                OnForm(form =>
                {
                    Click(form, "开始安装");
                    Until(form, "安装未完成");
                    Assert.NotNull(Find(form, "停在「准备安装文件」这一步。"));
                });
            }
            finally { Directory.Move(Package + ".away", Package); }
        }

        // Mono's WinForms posts every callback to the thread that first used it, so all forms run
        // on one thread with the message loop WinForms expects, as under Program.
        static readonly BlockingCollection<Action> UiWork = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        static void OnForm(Action<SetupForm> script)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        using (var form = new SetupForm()) { form.Show(); script(form); }
                    }
                    catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null) failure.Throw();
        }

        static void Until(Form form, string text)
        {
            var watch = Stopwatch.StartNew();
            while (Find(form, text) == null)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "waiting for " + text);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static void Click(Form form, string text) { ((Button)Find(form, text)).PerformClick(); Application.DoEvents(); }

        // Finds a shown control by its text or accessible name.
        static Control Find(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Visible && (child.Text == text || child.AccessibleName == text)) return child;
                var found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }
    }
}
