/*
 * Drives the real Pay form against an in-process PayServer on a loopback port, finding its
 * controls by name and pumping the WinForms message loop until each expected result shows up.
 * xUnit builds a new instance for each test. The constructor therefore starts a fresh server,
 * points the PayServiceUrl setting at it, shows the form and waits until the plans have loaded,
 * and Dispose tears all of this down. A timer running on the same loop records and closes each
 * message box. Modal boxes therefore never block a test, and their texts can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PayServer;
using Xunit;

namespace DigitalWM.Tests
{
    // The real Pay form against the stand-in payment service, started on a free loopback port.
    public class PayTests : IDisposable
    {
        private readonly PayServer.PayServer server;
        private readonly List<string> messages = new List<string>();
        private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly Pay pay = new Pay();

        public PayTests()
        {
            // Binding port 0 lets the system choose a free port, which is read back and released
            // for the server to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new PayServer.PayServer($"http://127.0.0.1:{port}/");
            server.Start();
            // pay was already created by its field initializer, so the test relies on the form
            // reading this setting later, when it loads or sends requests.
            Properties.Settings.Default["PayServiceUrl"] = $"http://127.0.0.1:{port}";

            // Under Mono a message box is a form in Application.OpenForms: note its text and close it.
            closer.Tick += (sender, e) =>
            {
                // ToList copies the collection so closing forms does not change it while it is
                // being enumerated.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (text != null)
                    {
                        messages.Add((string)text.GetValue(form));
                        form.Close();
                    }
                }
            };
            closer.Start();
            pay.Show();
            // Each test starts with the plan list filled; if it isn't filled within 10 seconds,
            // Pump fails the constructor.
            Pump(() => Combo.Items.Count > 0);
        }

        public void Dispose()
        {
            closer.Dispose();
            pay.Dispose();
            server.Stop();
        }

        private T Find<T>(string name) where T : Control
        {
            // Only direct children of the form are searched, and Single throws if a name is
            // missing or found twice.
            return (T)pay.Controls.Find(name, false).Single();
        }

        private ComboBox Combo => Find<ComboBox>("cmbDuration");
        private PictureBox Picture => Find<PictureBox>("pictureBoxQRCode");

        private static void Pump(Func<bool> done, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // DoEvents runs timer ticks and the form's queued callbacks on this thread, which
                // is how polling and message boxes make progress.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void CreateOrder()
        {
            Find<Button>("btnCreateOrder").PerformClick();
            Pump(() => Picture.Image != null);
        }

        [Fact]
        public void PurchaseEndsWhenTheOrderIsPaid()
        {
            // The server's price 168.0 is expected to appear as ¥168 in the list, while the amount
            // label uses two decimals, as in ¥49.90.
            Assert.Equal(new[] { "月度会员 (¥19.9)", "季度会员 (¥49.9)", "年度会员 (¥168)" }, Combo.Items.Cast<string>());
            Combo.SelectedIndex = 1;
            Assert.Equal("金额: ¥49.90", Find<Label>("lblAmount").Text);
            Find<RadioButton>("rbAlipay").Checked = true;
            CreateOrder();

            Order order = server.Orders.Values.Single();
            Assert.Equal("ALIPAY", order.PaymentType);
            // The server serializes the stored Order object on each GET, so changing it here makes
            // the form's next poll see it paid.
            order.PayStatus = "PAID";
            Pump(() => pay.DialogResult == DialogResult.OK && messages.Contains("支付成功！"));
            Assert.Equal(order.OrderId, pay.OrderId);
        }

        [Fact]
        public void MistakesAreToldAndFailedPollsLogged()
        {
            var button = Find<Button>("btnCreateOrder");
            // The first click has no plan chosen and the second has no payment type, giving two
            // messages in that order.
            button.PerformClick();
            Combo.SelectedIndex = 0;
            button.PerformClick();
            Pump(() => messages.Count == 2);
            Assert.Equal(new[] { "请先选择一个套餐", "请选择支付方式" }, messages);

            Find<RadioButton>("rbWechat").Checked = true;
            CreateOrder();
            // Changing the plan after an order exists must warn and clear the QR picture.
            Combo.SelectedIndex = 2;
            Pump(() => messages.Count == 3);
            Assert.Equal("您已修改套餐，请重新创建订单", messages[2]);
            Assert.Null(Picture.Image);

            CreateOrder();
            string log = Path.Combine(Application.StartupPath, "logs", $"pay_{DateTime.Now:yyyy-MM-dd}.log");
            // Lines already in today's log are counted so only the line added by this test is
            // checked.
            int lines = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            // Emptying the orders makes each poll get a 404 from the server, which the form is
            // expected to write to the log.
            server.Orders.Clear();
            Pump(() => File.Exists(log) && File.ReadAllLines(log).Length > lines);
            Assert.Contains("HTTP 404", File.ReadAllLines(log).Last());
            // The log is deleted only if this test created it.
            if (lines == 0)
            {
                File.Delete(log);
            }
        }
    }
}
