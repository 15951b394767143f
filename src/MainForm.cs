/*
 * Keeps the user's proxy choice in the tray window and turns the Steam web proxy on and off.
 * Enabling saves the settings, starts a relay that stays running, and then runs this same program
 * elevated with --apply so ProxiFyre sends steamwebhelper through that relay. Disabling goes the
 * other way: first the elevated --stop, then the relay is disposed. Whether the proxy is on is
 * held only by the relay field, which is non-null while it is. Restarting Steam and checking for
 * updates run on pool threads and report back through the status label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SteamWebProxy
{
    /// <summary>The tray window: the local proxy's protocol and port, the proxy switch, Steam's start mode and updates.</summary>
    public sealed class MainForm : Form
    {
        readonly ComboBox protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 12), Width = 80 };
        readonly NumericUpDown port = new NumericUpDown { Minimum = 1, Maximum = 65535, Location = new Point(100, 12), Width = 80 };
        readonly Button toggle = new Button { Text = "启用代理", Location = new Point(190, 10), Width = 120 };
        readonly Button offline = new Button { Text = "离线启动 Steam", Location = new Point(12, 44), Width = 145 };
        readonly Button online = new Button { Text = "在线启动 Steam", Location = new Point(165, 44), Width = 145 };
        /// <summary>
        /// Checked is set here, before the constructor attaches CheckedChanged, so loading the
        /// saved choice does not write it straight back.
        /// </summary>
        readonly CheckBox automatic = new CheckBox { Text = "自动检查更新", Location = new Point(12, 78), Width = 145, Checked = Updates.Automatic() };
        readonly Button check = new Button { Text = "检查更新", Location = new Point(165, 76), Width = 145 };
        readonly Label status = new Label { Text = "代理未启用。", Location = new Point(12, 110), Width = 300 };
        readonly NotifyIcon tray = new NotifyIcon { Text = "Steam 网页代理", Icon = SystemIcons.Application, Visible = true };
        /// <summary>
        /// Loaded once per window; the controls edit this object in memory, and it reaches
        /// settings.json only when Enable saves it.
        /// </summary>
        readonly Settings settings = Core.LoadSettings();
        Relay relay; bool exiting;
        public MainForm(bool activate)
        {
            Text = "Steam 网页代理"; ClientSize = new Size(322, 136); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            // These values are set before any handler is attached, so they fill the controls
            // without writing back into settings; any saved protocol other than "HTTP" shows as
            // SOCKS.
            protocol.Items.AddRange(new object[] { "HTTP", "SOCKS" }); protocol.SelectedItem = settings.Protocol == "HTTP" ? "HTTP" : "SOCKS"; port.Value = settings.SelectedPort;
            // Each protocol keeps its own port, so switching shows the port saved for the one chosen.
            protocol.SelectedIndexChanged += (s, e) => { settings.Protocol = (string)protocol.SelectedItem; port.Value = settings.SelectedPort; };
            // Writes only the port field of the protocol now chosen. When the protocol handler
            // above sets port.Value, this fires with the value it just read, so nothing changes.
            port.ValueChanged += (s, e) => { if (settings.Protocol == "HTTP") settings.HttpPort = (int)port.Value; else settings.SocksPort = (int)port.Value; };
            // A null relay means the proxy is off, so the one button runs Enable or Disable;
            // Attempt turns any failure into a logged error and a message box.
            toggle.Click += (s, e) => Attempt(relay == null ? (Action)Enable : Disable);
            offline.Click += (s, e) => StartSteam(true); online.Click += (s, e) => StartSteam(false);
            automatic.CheckedChanged += (s, e) => Updates.SaveAutomatic(automatic.Checked);
            check.Click += (s, e) => CheckUpdates(false);
            Controls.AddRange(new Control[] { protocol, port, toggle, offline, online, automatic, check, status });
            tray.ContextMenu = new ContextMenu(new[] { new MenuItem("打开", (s, e) => Open()), new MenuItem("退出", (s, e) => Exit()) });
            tray.DoubleClick += (s, e) => Open();
            // Load is raised on the first Show, so an activating start enables the proxy then; the
            // update check it starts is quiet.
            Load += (s, e) => { if (activate) Attempt(Enable); if (automatic.Checked) CheckUpdates(true); };
        }
        void Open() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing only hides the window; the proxy stays as it is until 退出.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Logs the full exception, shows only its message, and reports failure through the return
        /// value so that Exit can stop.
        /// </summary>
        bool Attempt(Action action)
        {
            try { action(); return true; }
            catch (Exception ex) { Core.Log(ex.ToString()); Fail(ex.Message); return false; }
        }
        void Fail(string message) { status.Text = message; MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        void Enable()
        {
            Core.WriteJson(Path.Combine(Core.DataRoot, "settings.json"), settings);
            var started = new Relay();
            try { started.Start(settings, false); Elevated("--apply 127.0.0.1 " + started.Port + (settings.Protocol == "SOCKS" ? " 1" : " 0")); }
            catch { started.Dispose(); throw; }
            relay = started; toggle.Text = "停用代理"; status.Text = "代理已启用：" + settings.Protocol + " 127.0.0.1:" + settings.SelectedPort;
        }
        /// <summary>
        /// ProxiFyre is stopped before the relay goes; if the elevated --stop throws, the relay and
        /// its field stay, matching a service that still points at it.
        /// </summary>
        void Disable()
        {
            Elevated("--stop");
            relay.Dispose(); relay = null; toggle.Text = "启用代理"; status.Text = "代理未启用。";
        }
        /// <summary>
        /// Starts this same exe; UseShellExecute must be true for the runas verb to take effect.
        /// The exit code is the only thing carried back.
        /// </summary>
        static void Elevated(string arguments)
        {
            // ProxiFyre is a system service, so this program runs itself as administrator to change it; that run logs its own error.
            using (var process = Process.Start(new ProcessStartInfo(typeof(MainForm).Assembly.Location, arguments) { UseShellExecute = true, Verb = "runas" }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("管理员操作失败，详情见 " + Path.Combine(Core.DataRoot, "log.txt"));
            }
        }
        /// <summary>
        /// While the proxy is on, a failed Disable cancels the exit, so the service is not left
        /// pointing at a relay that is gone. The exiting flag keeps OnFormClosing from turning this
        /// shutdown into a hide.
        /// </summary>
        void Exit()
        {
            if (relay != null && !Attempt(Disable)) return;
            exiting = true; tray.Visible = false; Application.Exit();
        }
        /// <summary>
        /// Steam's path comes from SteamExe under HKCU, or from the user when that is missing or
        /// the file is gone; cancelling the dialog changes nothing. Shutdown and Launch run off the
        /// UI thread, and the await comes back to it, so the status label can be set afterwards.
        /// </summary>
        async void StartSteam(bool offline)
        {
            string exe = null;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) if (key != null) exe = key.GetValue("SteamExe") as string;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                using (var dialog = new OpenFileDialog { Title = "请选择 steam.exe", Filter = "steam.exe|steam.exe" }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; exe = dialog.FileName; }
            status.Text = "正在重启 Steam…";
            try { await Task.Run(() => { SteamOffline.Shutdown(exe); SteamOffline.Launch(exe, offline); }); status.Text = offline ? "Steam 已离线启动。" : "Steam 已在线启动。"; }
            catch (Exception ex) { Fail(ex.Message); }
        }
        /// <summary>
        /// Quiet runs still log failures but show neither the "latest version" note nor an error
        /// box.
        /// </summary>
        async void CheckUpdates(bool quiet)
        {
            try
            {
                var release = await Task.Run(() => Updates.Check(CancellationToken.None));
                // The feed's version has three parts and the assembly's four, so ".0" is appended to compare.
                if (new Version(release.version + ".0") <= typeof(MainForm).Assembly.GetName().Version) { if (!quiet) status.Text = "已是最新版本。"; return; }
                if (MessageBox.Show(this, "发现新版本 " + release.version + "，是否下载并安装？\n\n" + release.notes, Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The progress callback runs on the download thread, so BeginInvoke moves the
                // label update to the UI thread. The percent uses integer division: 512 of 4096
                // bytes gives 51200 / 4096 = 12.
                string file = await Task.Run(() => Updates.Download(release, CancellationToken.None, done => BeginInvoke((Action)(() => status.Text = "正在下载更新：" + done * 100 / release.bytes + "%"))));
                // Starts the downloaded installer through the shell, and Exit then shuts the proxy
                // down the same way the tray's exit item does.
                Process.Start(file);
                Exit();
            }
            catch (Exception ex) { Core.Log(ex.ToString()); if (!quiet) Fail(ex.Message); }
        }
    }
}
