using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LiveAssistant {
    // 登录/验证闸门：登录成功才放行，注册送试用。
    internal class LoginGateForm : Form {
        private readonly LicenseClient lic;
        private readonly TextBox txtEmail, txtPass;
        private readonly Label lblMsg;
        private readonly Button btnLogin, btnReg, btnSite;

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
            // The icon comes from the running executable. Any failure leaves the default form
            // icon.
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
            AcceptButton = btnLogin;
            Controls.AddRange(new Control[] { title, tipLbl, l1, txtEmail, l2, txtPass, lblMsg, btnLogin, btnReg, btnSite });
            // The email remembered from a previous login is prefilled; the password never is.
            if (!string.IsNullOrEmpty(lic.Email)) txtEmail.Text = lic.Email;
        }
        private void OpenSite() { try { Process.Start(new ProcessStartInfo("https://www.product-site.example/") { UseShellExecute = true }); } catch {} }

        private async Task DoLogin() {
            string email = (txtEmail.Text ?? "").Trim();
            string pass = txtPass.Text ?? "";
            if (email.Length == 0 || pass.Length == 0) { lblMsg.Text = "邮箱和密码都要填"; return; }
            // Both buttons stay disabled while the request is in flight, so a second click or an
            // Enter key press through AcceptButton cannot start an overlapping login or register
            // call.
            btnLogin.Enabled = false; btnReg.Enabled = false;
            // Progress text is grey; the error and expired branches switch it back to red. The
            // empty-field check above leaves the colour as it last was.
            lblMsg.ForeColor = Color.FromArgb(107, 114, 128); lblMsg.Text = "正在登录…";
            string err = await lic.Login(email, pass);
            // Buttons are re-enabled before the result is examined, so every path, including the
            // expired branch that keeps the dialog open, leaves them usable.
            btnLogin.Enabled = true; btnReg.Enabled = true;
            if (string.IsNullOrEmpty(err)) {
                // An empty error only means the credentials were accepted. The membership can
                // still be expired, and in that case the dialog stays open without DialogResult.OK
                // and the site button is relabelled for renewal.
                if (lic.Expired) {
                    lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = "登录成功，但会员已到期，请续费后再用";
                    btnSite.Text = "去续费";
                } else { DialogResult = DialogResult.OK; Close(); }
            } else { lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = err; }
        }
        private async Task DoRegister() {
            string email = (txtEmail.Text ?? "").Trim();
            string pass = txtPass.Text ?? "";
            // Registration requires a password of at least 8 characters, while login only rejects
            // an empty one. The email is trimmed, but the password is taken exactly as typed.
            if (email.Length == 0 || pass.Length < 8) { lblMsg.Text = "填邮箱 + 至少 8 位密码"; return; }
            btnLogin.Enabled = false; btnReg.Enabled = false;
            lblMsg.ForeColor = Color.FromArgb(107, 114, 128); lblMsg.Text = "正在注册…";
            string err = await lic.Register(email, pass);
            btnLogin.Enabled = true; btnReg.Enabled = true;
            if (string.IsNullOrEmpty(err)) {
                lblMsg.ForeColor = Color.FromArgb(15, 110, 86);
                lblMsg.Text = "注册成功：去邮箱点验证链接，再回来登录（赠试用期）";
                btnSite.Text = "打开邮箱";
                // After a successful registration an inbox page is opened right away so the
                // verification link can be clicked. Failure to launch a browser is ignored and the
                // message above still shows.
                try { Process.Start(new ProcessStartInfo("https://mail.qq.com/") { UseShellExecute = true }); } catch {}
            } else { lblMsg.ForeColor = Color.FromArgb(163, 45, 45); lblMsg.Text = err; }
        }
    }

    /// <summary>
    /// The panel starts hidden and fills its parent, so several of these can be stacked and only
    /// the visible one shows.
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
}
