/*
 * A login dialog sits in front of the app, plus a set of owner-drawn controls for a browser-style
 * window shell. The dialog asks a LicenseClient to log in or register. It sets DialogResult.OK
 * only after a login that reports no error and an unexpired membership. The shell controls share
 * one palette and a glyph fallback from Chrome. ChromeButton supplies hover tracking and a tooltip
 * to the caption and toolbar buttons. EdgeTabs keeps EdgeTab panels in a list, shows only the
 * selected one, and raises events so the host can add or close tabs or drag the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LiveAssistant {
    // 登录/验证闸门：登录成功才放行，注册送试用。
    internal class LoginGateForm : Form {
        /// <summary>
        /// Login and Register return an error message, where null or empty means success. Email and
        /// Expired are read from this client afterwards.
        /// </summary>
        private readonly LicenseClient lic;
        private readonly TextBox txtEmail, txtPass;
        private readonly Label lblMsg;
        private readonly Button btnLogin, btnReg, btnSite;

        /// <summary>
        /// tip is shown under the title. AutoScaleMode None keeps the fixed pixel layout (a 404-px
        /// column inside 468x351) from being rescaled.
        /// </summary>
        public LoginGateForm(LicenseClient lic, string tip) {
            this.lic = lic;
            this.Text = "dralato · 登录后使用";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            AutoSize = false;
            MinimumSize = new Size(468, 351);
            Size = new Size(468, 351);
            BackColor = Color.FromArgb(246, 247, 249);
            // If the executable's icon can't be extracted, the failure is swallowed and the
            // default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            var title = new Label { Text = "登录后才能使用", Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(31, 41, 55), AutoSize = true, Location = new Point(24, 20) };
            var tipLbl = new Label { Text = tip, ForeColor = Color.FromArgb(107, 114, 128), AutoSize = false, Size = new Size(404, 40), Location = new Point(24, 54) };
            var l1 = new Label { Text = "邮箱", AutoSize = true, Location = new Point(24, 102) };
            txtEmail = new TextBox { Location = new Point(24, 124), Width = 404, Font = new Font("Microsoft YaHei UI", 10f) };
            var l2 = new Label { Text = "密码", AutoSize = true, Location = new Point(24, 162) };
            txtPass = new TextBox { Location = new Point(24, 184), Width = 404, UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei UI", 10f) };
            lblMsg = new Label { ForeColor = Color.FromArgb(163, 45, 45), AutoSize = false, Size = new Size(404, 22), Location = new Point(24, 218) };
            btnLogin = new Button { Text = "登录", Location = new Point(24, 250), Size = new Size(100, 34), BackColor = Color.FromArgb(184, 134, 59), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnReg = new Button { Text = "注册（送试用）", Location = new Point(132, 250), Size = new Size(184, 34), FlatStyle = FlatStyle.Flat };
            btnSite = new Button { Text = "打开官网", Location = new Point(324, 250), Size = new Size(104, 34), FlatStyle = FlatStyle.Flat };
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += async (s, e) => await DoLogin();
            btnReg.Click += async (s, e) => await DoRegister();
            btnSite.Click += (s, e) => OpenSite();
            // Pressing Enter in either text box runs the same path as clicking login.
            AcceptButton = btnLogin;
            Controls.AddRange(new Control[] { title, tipLbl, l1, txtEmail, l2, txtPass, lblMsg, btnLogin, btnReg, btnSite });
            // Prefills the email field from the one the client already holds.
            if (!string.IsNullOrEmpty(lic.Email)) txtEmail.Text = lic.Email;
        }
        private void OpenSite() { try { Process.Start(new ProcessStartInfo("https://www.product-site.example/") { UseShellExecute = true }); } catch {} }

        /// <summary>
        /// The email is trimmed but the password is not. Both action buttons are disabled while the
        /// request runs, so a second click can't start a parallel login.
        /// </summary>
        private async Task DoLogin() {
            string email = (txtEmail.Text ?? "").Trim();
            string pass = txtPass.Text ?? "";
            if (email.Length == 0 || pass.Length == 0) { lblMsg.Text = "邮箱和密码都要填"; return; }
            btnLogin.Enabled = false; btnReg.Enabled = false;
            lblMsg.ForeColor = Color.FromArgb(107, 114, 128); lblMsg.Text = "正在登录…";
            string err = await lic.Login(email, pass);
            // The buttons are re-enabled before the result is checked, so the form stays usable
            // after an error or an expired login.
            btnLogin.Enabled = true; btnReg.Enabled = true;
            if (string.IsNullOrEmpty(err)) {
                // A valid login with an expired membership keeps the dialog open and relabels the
                // site button for renewal. Only a non-expired login closes it with OK.
                if (lic.Expired) {
                    lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = "登录成功，但会员已到期，请续费后再用";
                    btnSite.Text = "去续费";
                } else { DialogResult = DialogResult.OK; Close(); }
            } else { lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = err; }
        }
        /// <summary>
        /// Registration requires a password of at least 8 characters, so a 7-character one stops at
        /// the hint without calling the client. Success does not close the dialog: the user
        /// verifies the email, then logs in.
        /// </summary>
        private async Task DoRegister() {
            string email = (txtEmail.Text ?? "").Trim();
            string pass = txtPass.Text ?? "";
            if (email.Length == 0 || pass.Length < 8) { lblMsg.Text = "填邮箱 + 至少 8 位密码"; return; }
            btnLogin.Enabled = false; btnReg.Enabled = false;
            lblMsg.ForeColor = Color.FromArgb(107, 114, 128); lblMsg.Text = "正在注册…";
            string err = await lic.Register(email, pass);
            btnLogin.Enabled = true; btnReg.Enabled = true;
            if (string.IsNullOrEmpty(err)) {
                lblMsg.ForeColor = Color.FromArgb(15, 110, 86);
                lblMsg.Text = "注册成功：去邮箱点验证链接，再回来登录（赠试用期）";
                btnSite.Text = "打开邮箱";
                try { Process.Start(new ProcessStartInfo("https://mail.qq.com/") { UseShellExecute = true }); } catch {}
            } else { lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = err; }
        }
    }

    /// <summary>
    /// A panel that fills its parent and stays hidden until EdgeTabs selects it. Text is the
    /// caption drawn on the tab strip. Tip is not read in this code.
    /// </summary>
    public class EdgeTab : Panel {
        public string Tip = "";
        public EdgeTab(string text) {
            Text = text;
            Dock = DockStyle.Fill;
            Visible = false;
            BackColor = Color.White;
        }
    }

    // 壳的配色（标题栏 / 地址栏 / 自绘控件共用）
    internal static class Chrome {
        public static readonly Color Strip = Color.FromArgb(237, 239, 243);
        public static readonly Color Ink = Color.FromArgb(31, 41, 55);
        public static readonly Color Ink2 = Color.FromArgb(107, 114, 128);
        public static readonly Color Gold = Color.FromArgb(184, 134, 59);
        public static readonly Color Hover = Color.FromArgb(222, 225, 231);
        public static readonly Color Line = Color.FromArgb(218, 221, 227);
        public static readonly Color CloseHover = Color.FromArgb(232, 17, 35);
        // 图标字体（Windows 10/11 自带）；没有这个字体时画近似的普通字符
        public static readonly Font Glyphs = new Font("Segoe MDL2 Assets", 10f);
        /// <summary>
        /// Maps icon-font code points to ordinary characters, for use when the icon font is not
        /// installed.
        /// </summary>
        static readonly Dictionary<string, string> plain = new Dictionary<string, string> {
            { "\uE72B", "←" }, { "\uE72A", "→" }, { "\uE72C", "↻" }, { "\uE80F", "⌂" }, { "\uE724", "➜" }, { "\uE734", "☆" }, { "\uE735", "★" }, { "\uE8A0", "▮" } };
        /// <summary>
        /// If the font family is missing, the created Font reports a substituted Name. The glyph is
        /// then swapped for its plain equivalent, and codes absent from the map are returned
        /// unchanged.
        /// </summary>
        public static string Glyph(string g) { string p; return Glyphs.Name != "Segoe MDL2 Assets" && plain.TryGetValue(g, out p) ? p : g; }
    }

    // 自绘按钮的公共部分：悬停底色 + 提示文字
    public abstract class ChromeButton : Control {
        /// <summary>
        /// One ToolTip is shared by every chrome button, and each control registers its own text on
        /// it.
        /// </summary>
        static readonly ToolTip tips = new ToolTip();
        protected bool hover;
        protected ChromeButton(string tip) {
            // UserPaint with double buffering lets OnPaint draw everything without flicker. The
            // transparent back color lets the parent strip show through when the button is not
            // hovered.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TipText = tip;
        }
        public string TipText { get { return tips.GetToolTip(this); } set { tips.SetToolTip(this, value ?? ""); } }
        // 只认左键点击；右键留给 MouseUp（比如收藏夹菜单）
        protected override void OnClick(EventArgs e) { var m = e as MouseEventArgs; if (m == null || m.Button == MouseButtons.Left) base.OnClick(e); }
        /// <summary>
        /// The hover flag drives the subclasses' OnPaint, and Invalidate forces the redraw.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    }

    // 标题栏右上角：最小化 / 最大化(还原) / 关闭
    public class CaptionButton : ChromeButton {
        public enum BtnKind { Minimize, Maximize, Close }
        readonly BtnKind kind;
        bool maximized;
        public CaptionButton(BtnKind kind, string tip) : base(tip) { this.kind = kind; Size = new Size(46, 40); }
        /// <summary>
        /// The host sets this to switch between the maximize and restore icons. It repaints only on
        /// a real change.
        /// </summary>
        public bool IsMaximized { get { return maximized; } set { if (maximized != value) { maximized = value; Invalidate(); } } }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // The close button hovers in red with white strokes, while the other buttons use the
            // neutral hover fill.
            if (hover) using (var b = new SolidBrush(kind == BtnKind.Close ? Chrome.CloseHover : Chrome.Hover)) g.FillRectangle(b, ClientRectangle);
            // Icons are drawn around the center. At 46x40 the center is (23,20), so the minimize
            // line runs from x 18 to 28.
            int cx = Width / 2, cy = Height / 2;
            using (var pen = new Pen(hover && kind == BtnKind.Close ? Color.White : Chrome.Ink)) {
                if (kind == BtnKind.Minimize) g.DrawLine(pen, cx - 5, cy, cx + 5, cy);
                else if (kind == BtnKind.Close) { g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(pen, cx - 5, cy + 5, cx + 5, cy - 5); }
                else if (!maximized) g.DrawRectangle(pen, cx - 5, cy - 5, 10, 10);
                else { g.DrawRectangle(pen, cx - 5, cy - 3, 8, 8); g.DrawLines(pen, new[] { new Point(cx - 3, cy - 3), new Point(cx - 3, cy - 5), new Point(cx + 5, cy - 5), new Point(cx + 5, cy + 3), new Point(cx + 3, cy + 3) }); }
            }
        }
    }

    // 地址栏按钮：图标字 + 可选文字；Checkable 时点一下切换 Checked
    public class NavButton : ChromeButton {
        string glyph, caption = "";
        bool isChecked;
        /// <summary>
        /// GlyphColor is used only in icon-only mode; a captioned button draws in Ink or Gold.
        /// </summary>
        public Color GlyphColor = Chrome.Ink2;
        public bool Checkable;
        public event EventHandler CheckChanged;
        public NavButton(string glyph, string tip) : base(tip) {
            this.glyph = glyph; Size = new Size(32, 32);
            // Subscribed in the constructor, so the check toggles before any Click handler a
            // caller adds later.
            Click += (s, e) => { if (Checkable) Checked = !Checked; };
        }
        public string Glyph { get { return glyph; } set { glyph = value; Invalidate(); } }
        public string Caption { get { return caption; } set { caption = value ?? ""; Invalidate(); } }
        public bool Checked {
            get { return isChecked; }
            // The early return makes CheckChanged fire only on a real change; setting Checked from
            // code raises it too.
            set { if (isChecked == value) return; isChecked = value; Invalidate(); if (CheckChanged != null) CheckChanged(this, EventArgs.Empty); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // The checked fill takes precedence over the hover color.
            if (hover || isChecked) using (var b = new SolidBrush(isChecked ? Color.FromArgb(245, 236, 220) : Chrome.Hover)) g.FillRectangle(b, ClientRectangle);
            var fmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
            // With a caption, the glyph and text are drawn together as one string in the control's
            // own Font, not the icon font.
            if (caption.Length > 0) TextRenderer.DrawText(g, (glyph.Length > 0 ? Chrome.Glyph(glyph) + " " : "") + caption, Font, ClientRectangle, isChecked ? Chrome.Gold : Chrome.Ink, fmt);
            else TextRenderer.DrawText(g, Chrome.Glyph(glyph), Chrome.Glyphs, ClientRectangle, GlyphColor, fmt);
        }
    }

    // 地址输入框：无边框 TextBox 居中放在面板里
    public class UrlField : Panel {
        /// <summary>
        /// A borderless text box; the surrounding panel supplies the white background and the
        /// padding.
        /// </summary>
        public readonly TextBox Input = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f) };
        static readonly ToolTip tips = new ToolTip();
        public UrlField() { BackColor = Color.White; Controls.Add(Input); }
        public override string Text { get { return Input.Text; } set { Input.Text = value; } }
        public string TipText { get { return tips.GetToolTip(Input); } set { tips.SetToolTip(Input, value ?? ""); } }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Centers the box vertically with 8 px side padding. For example, Height 32 and an
            // input height of 20 give y=6. Math.Max keeps the bounds non-negative when the panel
            // is smaller than the box.
            Input.SetBounds(8, Math.Max(0, (Height - Input.Height) / 2), Math.Max(0, Width - 16), Input.Height);
        }
    }

    // 自绘标签栏：选中哪个 EdgeTab 就只显示它；「×」关闭，「+」新建，空白处交给窗口拖动
    public class EdgeTabs : Control {
        /// <summary>
        /// Add appends a tab and selects it. Adding straight to this list does neither, and doesn't
        /// change visibility or repaint.
        /// </summary>
        public readonly List<EdgeTab> TabPages = new List<EdgeTab>();
        EdgeTab selected;
        public event EventHandler SelectedIndexChanged, NewTabRequested;
        public event EventHandler<EdgeTab> CloseRequested;
        public event MouseEventHandler EmptyAreaPressed;
        public EdgeTabs() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Chrome.Strip;
            Font = new Font("Microsoft YaHei UI", 9f);
        }
        public EdgeTab SelectedTab { get { return selected; } }
        public int SelectedIndex {
            // Returns -1 when nothing is selected.
            get { return TabPages.IndexOf(selected); }
            set {
                // An out-of-range index deselects: selected becomes null and every page is hidden.
                var t = value >= 0 && value < TabPages.Count ? TabPages[value] : null;
                // Reselecting the current tab raises no event.
                if (t == selected) return;
                selected = t;
                foreach (var p in TabPages) p.Visible = p == t;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public int IndexOf(EdgeTab t) { return TabPages.IndexOf(t); }
        public void Add(EdgeTab t) { TabPages.Add(t); SelectedIndex = TabPages.Count - 1; }

        /// <summary>
        /// The width left after reserving 36 px for "+" is split across the tabs and clamped to
        /// 60..200. For Width 836, 4 tabs get 200 each and 10 tabs get 80. 20 tabs would get 40,
        /// which is raised to 60, so the tabs run past the edge.
        /// </summary>
        int TabWidth { get { return TabPages.Count == 0 ? 0 : Math.Max(60, Math.Min(200, (Width - 36) / TabPages.Count)); } }
        Rectangle TabRect(int i) { return new Rectangle(i * TabWidth, 0, TabWidth, Height); }
        /// <summary>
        /// The close box is 16x16, placed 8 px in from the tab's right edge and centered
        /// vertically.
        /// </summary>
        Rectangle CloseRect(int i) { var r = TabRect(i); return new Rectangle(r.Right - 24, (Height - 16) / 2, 16, 16); }
        /// <summary>
        /// The "+" sits 4 px after the last tab, so it moves as tabs are added or narrowed.
        /// </summary>
        Rectangle PlusRect { get { return new Rectangle(TabPages.Count * TabWidth + 4, (Height - 28) / 2, 28, 28); } }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // "+" is tested before the tabs. A non-left press on a tab is consumed without action.
            // Presses on empty space with any button go to EmptyAreaPressed.
            if (e.Button == MouseButtons.Left && PlusRect.Contains(e.Location)) { if (NewTabRequested != null) NewTabRequested(this, EventArgs.Empty); return; }
            for (int i = 0; i < TabPages.Count; i++) {
                if (!TabRect(i).Contains(e.Location)) continue;
                // The first tab has no close box, so it can't be closed from the strip. Closing
                // only raises CloseRequested; removing the tab is left to the handler.
                if (e.Button == MouseButtons.Left && i > 0 && CloseRect(i).Contains(e.Location)) { if (CloseRequested != null) CloseRequested(this, TabPages[i]); }
                else if (e.Button == MouseButtons.Left) SelectedIndex = i;
                return;
            }
            if (EmptyAreaPressed != null) EmptyAreaPressed(this, e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < TabPages.Count; i++) {
                var r = TabRect(i);
                bool sel = TabPages[i] == selected;
                // The selected tab's white fill is inset 2 px on each side and extends 2 px past
                // the bottom, to merge with the content below.
                if (sel) using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, r.X + 2, r.Y, r.Width - 4, r.Height + 2);
                // The first tab's text area loses only 20 px, while the others lose 40 to leave
                // room for "×".
                var tr = new Rectangle(r.X + 12, r.Y, r.Width - (i > 0 ? 40 : 20), r.Height);
                TextRenderer.DrawText(g, TabPages[i].Text, Font, tr, sel ? Chrome.Ink : Chrome.Ink2, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // The close box is shrunk by 4 px per side, so "×" is an 8x8 cross.
                if (i > 0) using (var pen = new Pen(Chrome.Ink2)) { var c = CloseRect(i); c.Inflate(-4, -4); g.DrawLine(pen, c.Left, c.Top, c.Right, c.Bottom); g.DrawLine(pen, c.Left, c.Bottom, c.Right, c.Top); }
            }
            // The "+" is a 12-px cross centered in PlusRect.
            using (var pen = new Pen(Chrome.Ink, 1.4f)) { var p = PlusRect; int cx = p.X + p.Width / 2, cy = p.Y + p.Height / 2; g.DrawLine(pen, cx - 6, cy, cx + 6, cy); g.DrawLine(pen, cx, cy - 6, cx, cy + 6); }
        }
    }
}
