/*
 * Builds a fixed-size, DPI-scaled setup window with three screens: a welcome summary, live
 * progress while the installer runs on a worker thread, and an outcome screen chosen from the
 * installer's integer result. The constructor lays out every control in 816×486 design units, and
 * Pixels, Place and SetupFont convert those units with one scale factor so text and geometry grow
 * together. StartInstall wraps two callbacks in Progress<T> and hands them to Installer.Run, so
 * stage changes and log lines come back on the UI thread and drive SetProgress and AddLog. The
 * fields _running, _finished, _showingLog and _stage are shared by the button handlers, the close
 * guard and ShowLog, and they decide which of the card's overlapping views is visible.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace EvriVio
{
    /// <summary>
    /// The order matters: a stage is cast to int to index StageNames, the row labels and the
    /// StepBar segments, so each value must sit at the same position as its entry.
    /// </summary>
    enum SetupStage { Preparing, Driver, Application, Checking }

    sealed class SetupForm : Form
    {
        static readonly Color Ink = Color.FromArgb(30, 38, 61);
        static readonly Color Muted = Color.FromArgb(86, 96, 121);
        static readonly Color Purple = Color.FromArgb(91, 67, 179);
        static readonly Color Surface = Color.FromArgb(247, 246, 252);
        static readonly Color Hairline = Color.FromArgb(229, 226, 241);
        static readonly Color Success = Color.FromArgb(33, 113, 89);
        /// <summary>
        /// The length of this array fixes the number of progress rows, the number of StepBar
        /// segments and the step total shown in the lead text.
        /// </summary>
        static readonly string[] StageNames =
        {
            "准备安装文件",
            "配置虚拟声卡",
            "安装语麦和小麦 AI",
            "检查安装结果"
        };
        readonly Label _heading;
        readonly Label _lead;
        readonly Label _cardHeading;
        readonly Label _cardNote;
        readonly Label _footer;
        readonly Label[] _rowNames = new Label[StageNames.Length];
        readonly Label[] _rowStates = new Label[StageNames.Length];
        readonly Button _action;
        readonly Button _details;
        readonly Button _cancel;
        readonly RoundedPanel _card;
        readonly TextBox _log;
        readonly StepBar _progress;
        /// <summary>
        /// The constructor sets this once, before any Pixels or SetupFont call, and every later
        /// layout and font call depends on it.
        /// </summary>
        readonly float _scale;
        bool _running;
        bool _showingLog;
        bool _finished;
        /// <summary>
        /// -1 means no progress report has arrived yet; ShowResult checks for it when naming the
        /// step where setup stopped.
        /// </summary>
        int _stage = -1;

        public SetupForm()
        {
            Text = "语麦安装程序";
            SuspendLayout();
            // Automatic scaling is off because all sizes are scaled by hand through _scale.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            var area = Screen.PrimaryScreen.WorkingArea;
            // The scale is the smallest of the DPI ratio and the ratios that still fit the window
            // in the primary working area, with 30 and 76 pixels left for the frame. Example: at
            // 144 DPI on a 1366×728 working area the candidates are 1.5, 1336/816 ≈ 1.637 and
            // 652/486 ≈ 1.342, so the scale is 1.342.
            using (var measure = Graphics.FromHwnd(IntPtr.Zero))
                _scale = Math.Min(measure.DpiX / 96F, Math.Min((area.Width - 30) / 816F, (area.Height - 76) / 486F));
            Font = SetupFont(9F, false);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(Pixels(816), Pixels(486));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;

            var brand = new BrandPanel();
            Place(brand, 0, 0, 279, 486);
            brand.AccessibleName = "语麦 NorreVel"; Controls.Add(brand);
            string version = typeof(SetupForm).Assembly.GetName().Version.ToString(3);
            Controls.Add(MakeLabel("完整安装 · " + version + " · 语音修复", 318, 30, 440, 23, 10F, Purple, true));
            _heading = MakeLabel("", 315, 59, 460, 48, 25F, Ink, true);
            _lead = MakeLabel("", 318, 115, 460, 50, 10F, Muted, false);
            Controls.Add(_heading); Controls.Add(_lead);

            _card = new RoundedPanel();
            Place(_card, 318, 171, 460, 202);
            Controls.Add(_card);
            _cardHeading = MakeLabel("", 20, 15, 418, 25, 10F, Ink, true);
            _cardNote = MakeLabel("", 20, 45, 418, 43, 9F, Muted, false);
            _card.Controls.Add(_cardHeading); _card.Controls.Add(_cardNote);
            _progress = new StepBar();
            // The step bar sits in the same part of the card as the card heading; ShowRows shows
            // one or the other.
            Place(_progress, 21, 18, 418, 8);
            _card.Controls.Add(_progress);
            for (int i = 0; i < StageNames.Length; i++)
            {
                // Rows start at 39 and are spaced 34 units apart, so the last row (y 141, height
                // 30) ends at 171, inside the 202-unit card.
                _rowNames[i] = MakeLabel(StageNames[i], 20, 39 + i * 34, 300, 30, 10F, Ink, false);
                _rowStates[i] = MakeLabel("", 329, 39 + i * 34, 110, 30, 9F, Muted, false);
                _rowStates[i].TextAlign = ContentAlignment.MiddleRight;
                _card.Controls.Add(_rowNames[i]); _card.Controls.Add(_rowStates[i]);
            }
            _log = new TextBox {
                AccessibleName = "安装日志",
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle,
                Visible = false, WordWrap = true, Font = SetupFont(9F, false) };
            // The log covers the same area as the progress rows, and only visibility decides which
            // one the user sees.
            Place(_log, 20, 17, 420, 168);
            _card.Controls.Add(_log);
            _footer = MakeLabel("", 319, 378, 460, 37, 9F, Muted, false);
            Controls.Add(_footer);

            _details = MakeButton("查看详情", 318, 426, 108, false);
            _details.Click += delegate { ShowLog(!_showingLog); };
            _cancel = MakeButton("取消", 538, 426, 100, false);
            _cancel.DialogResult = DialogResult.Cancel;
            _cancel.Click += delegate { Close(); };
            _action = MakeButton("开始安装", 650, 426, 128, true);
            // The same button starts the install and, once _finished is set, closes the form; the
            // retry outcome clears _finished so that it starts the install again.
            _action.Click += delegate { if (_finished) Close(); else StartInstall(); };
            Controls.Add(_details); Controls.Add(_cancel); Controls.Add(_action);
            AcceptButton = _action; CancelButton = _cancel;
            FormClosing += delegate (object sender, FormClosingEventArgs args) {
                // Only user-initiated closes are blocked during a run; other close reasons such as
                // a Windows shutdown still go through.
                if (_running && args.CloseReason == CloseReason.UserClosing) args.Cancel = true;
            };
            ShowWelcome();
            ResumeLayout(false);
        }

        /// <summary>
        /// Rounds to the nearest pixel. Example: 279 units at scale 1.25 gives 348.75, which
        /// becomes 349.
        /// </summary>
        int Pixels(int value) { return (int)Math.Round(value * _scale); }
        /// <summary>
        /// Points become pixels at 96/72 and are then scaled, so 9 pt at scale 1 is 12 px; giving
        /// the size in pixels keeps the font in step with the hand-scaled layout.
        /// </summary>
        Font SetupFont(float points, bool bold)
        { return new Font("Microsoft YaHei UI", points * 96F / 72F * _scale, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
        void Place(Control control, int x, int y, int width, int height)
        { control.SetBounds(Pixels(x), Pixels(y), Pixels(width), Pixels(height)); }
        Label MakeLabel(string text, int x, int y, int width, int height,
            float size, Color color, bool bold)
        {
            // With UseMnemonic off, an ampersand in the text is shown as is rather than
            // underlining the next character.
            var label = new Label { Text = text, AutoSize = false, ForeColor = color,
                BackColor = Color.Transparent, Font = SetupFont(size, bold),
                TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            Place(label, x, y, width, height); return label;
        }
        Button MakeButton(string text, int x, int y, int width, bool primary)
        {
            var button = new Button { Text = text, UseVisualStyleBackColor = false,
                FlatStyle = FlatStyle.Flat, BackColor = primary ? Purple : Color.White,
                ForeColor = primary ? Color.White : Ink, Font = SetupFont(10F, primary),
                Cursor = Cursors.Hand, TabStop = true };
            button.FlatAppearance.BorderColor = primary ? Purple : Hairline;
            // The hover and pressed shades of the primary button are darker steps of Purple;
            // secondary buttons use the surface and hairline tints.
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(79, 55, 160) : Surface;
            button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(67, 43, 145) : Hairline;
            Place(button, x, y, width, 40); return button;
        }
        void ShowWelcome()
        {
            _heading.Text = "安装语麦";
            _lead.Text = "语麦和小麦 AI 将一起安装。打开语麦后，使用你的语麦账号登录。";
            _cardHeading.Text = "此安装包含";
            _cardNote.Text = "";
            _footer.Text = "安装 VB-CABLE 时，Windows 可能要求管理员确认。";
            _details.Visible = false;
            // All rows are hidden first, and then rows 0 and 1 are reused with different text as a
            // two-line summary; SetProgress later restores the stage names.
            ShowRows(false);
            _rowNames[0].Text = "语麦、小麦 AI 与语音输入组件";
            _rowStates[0].Text = "已内置";
            _rowNames[1].Text = "VB-CABLE 虚拟声卡";
            _rowStates[1].Text = "按需安装";
            _rowNames[0].Visible = _rowNames[1].Visible = true;
            _rowStates[0].Visible = _rowStates[1].Visible = true;
            // The note is moved below the two summary rows; ShowResult moves it again for the
            // outcome layout.
            Place(_cardNote, 20, 116, 418, 66);
            _cardNote.Text = "若已有可用的 VB-CABLE，安装会自动跳过驱动步骤。\r\nVB-CABLE 由 VB-Audio 提供 · Donationware";
        }
        void ShowRows(bool visible)
        {
            _progress.Visible = visible;
            foreach (var row in _rowNames) row.Visible = visible;
            foreach (var state in _rowStates) state.Visible = visible;
            // The card heading and note are visible exactly when the rows are hidden.
            _cardHeading.Visible = !visible; _cardNote.Visible = !visible;
        }
        /// <summary>
        /// Runs on the UI thread through Progress&lt;T&gt;. The stage cast must fall inside
        /// StageNames, because it indexes that array directly.
        /// </summary>
        void SetProgress(SetupProgress progress)
        {
            _stage = (int)progress.Stage;
            _heading.Text = "正在安装语麦";
            _lead.Text = string.Format("第 {0} 步，共 {1} 步 · {2}", _stage + 1, StageNames.Length, StageNames[_stage]);
            _footer.Text = progress.Caption;
            _progress.Stage = _stage;
            _progress.AccessibleName = string.Format("安装进度，第 {0} 步，共 {1} 步", _stage + 1, StageNames.Length);
            for (int i = 0; i < StageNames.Length; i++)
            {
                _rowNames[i].Text = StageNames[i];
                _rowNames[i].ForeColor = i == _stage ? Purple : Ink;
                // Example: at stage 2, rows 0 and 1 read completed, row 2 in progress and row 3
                // pending.
                _rowStates[i].Text = i < _stage ? "已完成" : i == _stage ? "进行中" : "待开始";
                _rowStates[i].ForeColor = i < _stage ? Success : i == _stage ? Purple : Muted;
            }
            // While the log is open, the rows are not brought back; ShowLog restores them when the
            // user returns to the overview.
            if (!_showingLog) ShowRows(true);
        }
        void AddLog(string line) { _log.AppendText(line + Environment.NewLine); }
        void ShowLog(bool show)
        {
            _showingLog = show;
            _details.Text = show ? "返回概览" : "查看详情";
            // During a run the rows and the log alternate. When idle, the rows stay hidden and the
            // card shows its heading and note instead.
            if (_running) ShowRows(!show);
            else ShowRows(false);
            _cardHeading.Visible = _cardNote.Visible = !show && !_running;
            _log.Visible = show;
            // The card height changes only when idle: 202 units leaves room for the log, and 138
            // fits the outcome summary.
            if (!_running) Place(_card, 318, 171, 460, show ? 202 : 138);
            if (show)
            {
                _log.BringToFront();
                // The caret is moved to the end so the newest log lines are in view.
                _log.SelectionStart = _log.TextLength;
                _log.ScrollToCaret();
            }
        }
        /// <summary>
        /// The install runs on a pool thread, so the UI stays responsive. Failures are caught here,
        /// because an async void method has no caller to receive them.
        /// </summary>
        async void StartInstall()
        {
            _running = true;
            _cancel.Visible = false;
            SetInstallButtonBusy();
            _details.Visible = true;
            // This returns the card to the progress view, even if the log was open after an
            // earlier attempt.
            ShowLog(false);
            Place(_card, 318, 171, 460, 202);
            _log.Clear();
            // The first stage is set directly so the rows appear before the worker starts; this
            // also makes _stage 0.
            SetProgress(new SetupProgress(SetupStage.Preparing, "正在读取安装包。"));
            // Progress<T> created on the UI thread posts each Report back to that thread, so
            // SetProgress and AddLog can touch the controls.
            IProgress<SetupProgress> progress = new Progress<SetupProgress>(SetProgress);
            IProgress<string> log = new Progress<string>(AddLog);
            int code;
            // Any exception becomes code 1, and its text goes to the log, so it ends up in the
            // generic failure branch.
            try { code = await Task.Run(() => Installer.Run(log.Report, progress.Report)); }
            catch (Exception failure) { AddLog(failure.ToString()); code = 1; }
            ShowResult(code);
        }
        void SetInstallButtonBusy()
        {
            _action.BackColor = Surface;
            _action.ForeColor = Muted;
            _action.FlatAppearance.BorderColor = Hairline;
            _action.Text = "安装进行中";
            _action.Enabled = false;
        }
        /// <summary>
        /// This clears _running and sets _finished first, so the close guard and the action button
        /// act on the outcome, and then it picks the texts from the code.
        /// </summary>
        void ShowResult(int code)
        {
            _running = false; _finished = true; _action.Enabled = true;
            _action.BackColor = Purple; _action.ForeColor = Color.White;
            _action.FlatAppearance.BorderColor = Purple; _action.Text = "完成";
            _cancel.Visible = false; _details.Visible = true;
            Place(_card, 318, 171, 460, 138);
            Place(_cardNote, 20, 56, 418, 64);
            Place(_cardHeading, 20, 22, 418, 30);
            ShowLog(false);
            // Code 32 leads to a retry screen asking the user to quit the running app; 0 means
            // full success; 3010 means a restart is still needed; anything else is a failure
            // screen, with 1602 shown as a cancelled Windows authorization.
            if (code == 32)
            {
                _heading.Text = "请先退出语麦"; _lead.Text = "检测到语麦还在运行。";
                _cardHeading.Text = "在 Windows 托盘退出"; _cardNote.Text = "在右下角系统托盘里退出语麦，等程序完全关闭后点击重试。";
                // The details button is offered only if something was logged.
                _footer.Text = ""; _action.Text = "重试"; _details.Visible = _log.TextLength > 0;
                // Clearing _finished makes the action button run StartInstall again, and the
                // cancel button returns so the user can give up instead.
                _cancel.Visible = true; _finished = false;
            }
            else if (code == 0)
            {
                _heading.Text = "安装完成"; _lead.Text = "语麦和内置组件已安装，虚拟声卡已通过检查。";
                _cardHeading.Text = "打开语麦"; _cardNote.Text = "从 Windows 开始菜单打开语麦，登录你的语麦账号。";
                _footer.Text = "";
            }
            else if (code == 3010)
            {
                _heading.Text = "语麦已安装"; _lead.Text = "虚拟声卡还需要重启 Windows。";
                _cardHeading.Text = "重启后继续"; _cardNote.Text = "保存手头的工作，重启电脑，然后打开语麦测试语音。";
                _footer.Text = "点击完成会关闭安装程序。";
            }
            else
            {
                _heading.Text = code == 1602 ? "安装已取消" : "安装未完成";
                _lead.Text = _stage < 0 ? "安装程序未能启动。" : "停在「" + StageNames[_stage] + "」这一步。";
                _cardHeading.Text = code == 1602 ? "Windows 授权已取消" : "查看发生了什么";
                // For other failures the raw code is shown in the note.
                _cardNote.Text = code == 1602 ? "需要安装虚拟声卡时，可重新运行安装程序并确认 Windows 授权。" : "安装程序返回错误代码 " + code + "。可展开详情查看原因。";
                _footer.Text = "此窗口关闭后，可从本地安装日志查看详情。"; _action.Text = "关闭";
            }
            _action.Focus();
        }

        /// <summary>
        /// The path is made of four quarter arcs joined clockwise from the top-left corner; the
        /// radius must be at most half the shorter side or the arcs overlap.
        /// </summary>
        static GraphicsPath Rounded(float x, float y, float width, float height, float radius)
        {
            float diameter = radius * 2F;
            var path = new GraphicsPath();
            path.AddArc(x, y, diameter, diameter, 180, 90);
            path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
            path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
            path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        sealed class RoundedPanel : Panel
        {
            public RoundedPanel() { BackColor = Color.White; DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The radius scales with the width against the 460-unit design width, so the
                // corners stay 15 units at any scale.
                float scale = Width / 460F;
                // The path is inset by half a pixel so the one-pixel border is drawn inside the
                // control's bounds.
                using (var path = Rounded(.5F, .5F, Width - 1F, Height - 1F, 15F * scale))
                using (var brush = new SolidBrush(Surface))
                using (var pen = new Pen(Hairline))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
                base.OnPaint(e);
            }
        }

        sealed class StepBar : Control
        {
            int _stage;
            public StepBar() { DoubleBuffered = true; SetStyle(ControlStyles.SupportsTransparentBackColor, true); BackColor = Color.Transparent; AccessibleRole = AccessibleRole.ProgressBar; }
            public int Stage { set { _stage = value; Invalidate(); } }
            protected override void OnPaint(PaintEventArgs args)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The gap is three quarters of the height. Example: at scale 1, a height of 8
                // gives a gap of 6 and segments (418 − 18) / 4 = 100 wide.
                float gap = Height * .75F;
                float width = (Width - gap * (StageNames.Length - 1)) / StageNames.Length;
                for (int i = 0; i < StageNames.Length; i++)
                {
                    // Past steps are filled solid purple, the current step a lighter purple, and
                    // later steps the hairline tint.
                    var color = i < _stage ? Purple : i == _stage ? Color.FromArgb(155, 130, 231) : Hairline;
                    using (var path = Rounded(i * (width + gap), 0, width, Height, Height * .5F))
                    using (var brush = new SolidBrush(color)) args.Graphics.FillPath(brush, path);
                }
            }
        }

        sealed class BrandPanel : Panel
        {
            readonly Bitmap _icon;
            public BrandPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.ResizeRedraw, true);
                // A Bitmap made from a stream needs that stream for its whole life, so it is
                // copied into a new Bitmap and both the stream and the first bitmap can be
                // disposed.
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("norrevel-brand.png"))
                using (var loaded = new Bitmap(source)) _icon = new Bitmap(loaded);
            }
            protected override void Dispose(bool disposing)
            {
                // The panel owns the copied bitmap, so it releases it here.
                if (disposing) _icon.Dispose();
                base.Dispose(disposing);
            }
            protected override void OnPaint(PaintEventArgs args)
            {
                var graphics = args.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // From here on, everything is drawn in 279×486 design coordinates and stretched to
                // the panel's actual size.
                graphics.ScaleTransform(Width / 279F, Height / 486F);
                using (var gradient = new LinearGradientBrush(new Rectangle(0, 0, 279, 486), Color.FromArgb(26, 27, 55), Color.FromArgb(74, 49, 122), 70))
                    graphics.FillRectangle(gradient, 0, 0, 279, 486);
                // Nine Bezier curves, each 10 units lower than the last, with alpha rising from 32
                // to 72.
                for (int i = 0; i < 9; i++)
                    using (var wave = new Pen(Color.FromArgb(32 + i * 5, 173, 151, 243), 1.35F))
                    { float offset = i * 10F; graphics.DrawBezier(wave, -48, 367 + offset, 108, 182 + offset, 234, 485 + offset, 345, 238 + offset); }
                using (var plate = Rounded(32, 48, 76, 76, 17f))
                using (var fill = new SolidBrush(Color.FromArgb(31, Color.White)))
                using (var edge = new Pen(Color.FromArgb(52, Color.White)))
                { graphics.FillPath(fill, plate); graphics.DrawPath(edge, plate); }
                graphics.DrawImage(_icon, new Rectangle(41, 57, 58, 58));
                // The font sizes are in design pixels, so the scale transform above enlarges the
                // text along with the artwork.
                using (var title = new SolidBrush(Color.White)) using (var latin = new SolidBrush(Color.FromArgb(215, 207, 245)))
                using (var chinese = new Font("Microsoft YaHei UI", 34F, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var english = new Font("Segoe UI", 17F, FontStyle.Regular, GraphicsUnit.Pixel))
                using (var note = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel))
                { graphics.DrawString("语麦", chinese, title, 27, 147); graphics.DrawString("NorreVel", english, latin, 33, 199); graphics.DrawString("Windows 64 位  /  完整安装", note, latin, 32, 439); }
            }
        }
    }
}
