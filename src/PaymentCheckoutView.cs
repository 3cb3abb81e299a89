using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace CodexLauncher
{
    internal sealed class PaymentCheckoutView
    {
        private Form _window;
        private Label _summary;
        private Label _statusLabel;
        private PictureBox _qr;
        private TextBox _ticket;
        private TextBox _tokenKey;
        private Timer _refreshTimer;
        private string _orderNo = "";
        private string _status = "";
        private string _expireTime = "";

        public event Action<string, string> LogRequested;
        public event Action<string, string> RecoverTokenRequested;

        public void Create()
        {
            _window = new Form { Text = "CodexLink 支付", Width = 420, Height = 600, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            _summary = new Label { AutoSize = true, MaximumSize = new Size(380, 0) };
            _statusLabel = new Label { AutoSize = true, ForeColor = Color.DarkOrange };
            _qr = new PictureBox { Width = 260, Height = 260, SizeMode = PictureBoxSizeMode.Zoom };
            _ticket = new TextBox { Width = 380, ReadOnly = true };
            _tokenKey = new TextBox { Width = 380 };
            var recover = new Button { Text = "找回订单令牌", AutoSize = true };
            recover.Click += delegate
            {
                var key = _tokenKey.Text.Trim();
                if (string.IsNullOrWhiteSpace(_orderNo) || string.IsNullOrWhiteSpace(key))
                {
                    Log("请填写订单对应的令牌密钥。", "warn");
                    return;
                }
                var handler = RecoverTokenRequested;
                if (handler != null) handler(_orderNo, key);
            };
            layout.Controls.AddRange(new Control[] { _summary, _statusLabel, _qr, new Label { Text = "支付链接", AutoSize = true }, _ticket, new Label { Text = "订单令牌密钥", AutoSize = true }, _tokenKey, recover });
            _window.Controls.Add(layout);
            _window.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                _refreshTimer.Stop();
                _window.Hide();
            };
            _refreshTimer = new Timer();
            _refreshTimer.Tick += delegate { RenderStatus(); };
            // The window belongs to the UI thread: its handle exists now, so later calls from other threads are marshalled.
            IntPtr handle = _window.Handle;
        }

        public void Show(IWin32Window owner, string orderNo, string amount, string total, string ticket, string notice,
            string status, string expireTime, int paidSeconds, Dictionary<string, object> paymentParams, byte[] qrPng)
        {
            if (_window.InvokeRequired)
            {
                _window.BeginInvoke((Action)(() => Show(owner, orderNo, amount, total, ticket, notice, status, expireTime, paidSeconds, paymentParams, qrPng)));
                return;
            }
            _orderNo = orderNo ?? "";
            _status = status ?? "";
            _expireTime = expireTime ?? "";
            var method = paymentParams != null && paymentParams.ContainsKey("type") ? Convert.ToString(paymentParams["type"], CultureInfo.InvariantCulture) : "";
            _summary.Text = "订单号: " + _orderNo + (string.IsNullOrWhiteSpace(amount) ? "" : "\n充值额度: $" + amount) + "\n应付金额: ¥" + total + (method.Length > 0 ? "\n付款方式: " + method : "") + (string.IsNullOrWhiteSpace(notice) ? "" : "\n" + notice);
            _ticket.Text = ticket ?? "";
            var old = _qr.Image;
            _qr.Image = qrPng == null ? null : Image.FromStream(new MemoryStream(qrPng));
            if (old != null) old.Dispose();
            RenderStatus();
            if (!_window.Visible) _window.Show(owner);
            _window.Activate();
            Log("支付窗口已打开，订单号: " + _orderNo, "info");
        }

        public void ScheduleStatusRefresh(string orderNo, int seconds)
        {
            if (_window.InvokeRequired)
            {
                _window.BeginInvoke((Action)(() => ScheduleStatusRefresh(orderNo, seconds)));
                return;
            }
            if (!string.Equals(orderNo, _orderNo, StringComparison.Ordinal)) return;
            _refreshTimer.Interval = Math.Max(1, seconds) * 1000;
            _refreshTimer.Start();
        }

        private void RenderStatus()
        {
            var paid = string.Equals(_status, "PAID", StringComparison.OrdinalIgnoreCase);
            DateTime expire;
            var expired = !paid && DateTime.TryParse(_expireTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out expire) && expire <= DateTime.Now;
            _statusLabel.Text = "状态: " + (paid ? "已支付" : expired ? "已过期" : "未支付") + (_expireTime.Length > 0 ? "（有效期至 " + _expireTime + "）" : "");
            if (paid || expired) _refreshTimer.Stop();
        }

        private void Log(string message, string level)
        {
            var handler = LogRequested;
            if (handler != null) handler(message, level);
        }
    }
}
